// Stand-in for UnityEngine's Component: a part attached to a GameObject, with the GetComponent family.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject
        {
            // A destroyed component still returns its GameObject here, unlike Unity, which throws
            // a MissingReferenceException.
            get { return m_GameObject; }
        }

        public Transform transform
        {
            get { return (object)m_GameObject == null ? null : m_GameObject.transform; }
        }

        internal override string GetNameInternal()
        {
            return (object)m_GameObject == null ? base.GetNameInternal() : m_GameObject.name;
        }

        internal override void SetNameInternal(string value)
        {
            if ((object)m_GameObject == null)
            {
                base.SetNameInternal(value);
            }
            else
            {
                m_GameObject.name = value;
            }
        }

        internal virtual void OnAttachedInternal()
        {
        }

        internal virtual void ActivationChanged(bool active)
        {
        }

        internal virtual void OnRemovedInternal()
        {
        }

        internal virtual bool DrivesScreenRect
        {
            get { return false; }
        }

        public T GetComponent<T>()
        {
            return m_GameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return m_GameObject.GetComponent(type);
        }

        public T GetComponentInChildren<T>()
        {
            return m_GameObject.GetComponentInChildren<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return m_GameObject.GetComponentsInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return m_GameObject.GetComponentInParent<T>();
        }
    }
}
