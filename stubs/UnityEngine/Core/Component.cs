// Stand-in for Unity's runtime (headless): Component and Behaviour.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Component also has members that this stub lacks, among them tag, CompareTag,
    /// TryGetComponent, GetComponents and SendMessage.
    /// </summary>
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject
        {
            get { return m_GameObject; }
        }

        public Transform transform
        {
            get { return (object)m_GameObject != null ? m_GameObject.m_Transform : null; }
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
            return m_GameObject.GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return m_GameObject.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; (object)t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                var list = go.m_Components;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] is T found) return found;
                }
            }
            return default(T);
        }

        // Called after the component is attached, by AddComponent or by Instantiate's copy.
        internal virtual void Internal_OnAdded()
        {
        }

        // Called on Instantiate's copy right after MemberwiseClone, before references are remapped.
        internal virtual void Internal_OnCloned(Component source)
        {
        }

        // Called when the component is destroyed.
        internal virtual void Internal_OnRemoved()
        {
        }
    }

    /// <summary>
    /// Unity's Behaviour also has isActiveAndEnabled, which this stub does not offer.
    /// </summary>
    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                var mb = this as MonoBehaviour;
                if ((object)mb != null) Engine.OnEnabledChanged(mb);
            }
        }
    }
}
