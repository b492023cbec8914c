// Stand-in for Unity: Component and Behaviour, the parts attached to a GameObject.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }

        public Transform transform { get { return m_gameObject == null ? null : m_gameObject.transform; } }

        internal override string NameOf() { return m_gameObject == null ? string.Empty : m_gameObject.name; }
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(string type) { return m_gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return m_gameObject.GetComponents(type); }
        public void GetComponents<T>(System.Collections.Generic.List<T> results) { m_gameObject.GetComponents(results); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, System.Collections.Generic.List<T> result) { m_gameObject.GetComponentsInChildren(includeInactive, result); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { return m_gameObject.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }

        // Destroying a component takes it off its object; destroying a Transform destroys the object.
        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Unity refuses to destroy a Transform component and logs an error instead.
            if (this is Transform)
            {
                m_gameObject.DestroyNow();
                return;
            }
            if (this is Behaviour b && b.enabled && b.m_awoken && m_gameObject.activeInHierarchy) b.SendEnabled(false);
            if (this is MonoBehaviour mb)
            {
                if (mb.m_awoken) Messages.Send(mb, "OnDestroy");
                mb.StopAllCoroutines();
            }
            m_destroyed = true;
            m_gameObject.RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_awoken;
        internal bool m_started;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy) return;
                if (value) EnsureAwake();
                if (m_awoken) SendEnabled(value);
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy; }
        }

        internal void EnsureAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            if (this is MonoBehaviour mb) Messages.Send(mb, "Awake");
        }

        internal void SendEnabled(bool on)
        {
            if (this is MonoBehaviour mb) Messages.Send(mb, on ? "OnEnable" : "OnDisable");
        }

        internal void ResetLifecycle()
        {
            m_awoken = false;
            m_started = false;
            if (this is MonoBehaviour mb) mb.m_coroutines = new System.Collections.Generic.List<Coroutine>();
        }
    }
}
