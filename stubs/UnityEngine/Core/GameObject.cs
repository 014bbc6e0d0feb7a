// Stand-in for Unity's runtime (headless): GameObject (components, tag, layer, activation,
// CreatePrimitive) and PrimitiveType.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>(4);
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        static int s_HierarchyVersion;
        int m_ActiveVersion = -1;
        bool m_ActiveInHierarchy;
        string m_Tag = "Untagged";
        int m_Layer;

        static Material s_DefaultMaterial;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            m_Name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            Engine.Registry.Add(this);
            Engine.Registry.Add(m_Transform);
        }

        // Used by Instantiate: a GameObject with its Transform, not yet in the registry.
        internal GameObject(string name, bool register)
        {
            m_Name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            if (register)
            {
                Engine.Registry.Add(this);
                Engine.Registry.Add(m_Transform);
            }
        }

        public Transform transform
        {
            get { return m_Transform; }
        }

        public string tag
        {
            get { return m_Tag; }
            // The stub stores any string as the tag. Unity instead throws a UnityException when
            // the tag is not defined in the project's tag list.
            set { m_Tag = value; }
        }

        public int layer
        {
            get { return m_Layer; }
            // The stub stores any int as the layer. Unity accepts only layers 0 to 31 and reports
            // an error for any other value.
            set { m_Layer = value; }
        }

        public bool activeSelf
        {
            get { return m_ActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                // Cached until any activation or parent changes anywhere.
                if (m_ActiveVersion == s_HierarchyVersion) return m_ActiveInHierarchy;
                Transform parent = m_Transform.m_Parent;
                bool active = m_ActiveSelf && ((object)parent == null || parent.m_GameObject.activeInHierarchy);
                m_ActiveInHierarchy = active;
                m_ActiveVersion = s_HierarchyVersion;
                return active;
            }
        }

        internal static void Internal_HierarchyChanged()
        {
            s_HierarchyVersion++;
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            Internal_HierarchyChanged();
            bool now = activeInHierarchy;
            if (was != now) Engine.OnHierarchyActiveChanged(this, now);
        }

        // ---- Components -------------------------------------------------------------------

        public T AddComponent<T>() where T : Component
        {
            return (T)Engine.AddComponent(this, typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            return Engine.AddComponent(this, componentType);
        }

        public T GetComponent<T>()
        {
            var list = m_Components;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] is T found) return found;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            var list = m_Components;
            for (int i = 0; i < list.Count; i++)
            {
                if (type.IsInstanceOfType(list[i])) return list[i];
            }
            return null;
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            return FindInChildren<T>(this, includeInactive);
        }

        static T FindInChildren<T>(GameObject go, bool includeInactive)
        {
            var list = go.m_Components;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] is T found) return found;
            }
            var children = go.m_Transform.m_Children;
            for (int i = 0; i < children.Count; i++)
            {
                GameObject child = children[i].m_GameObject;
                if (!includeInactive && !child.m_ActiveSelf) continue;
                T found = FindInChildren<T>(child, includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            if (includeInactive || activeInHierarchy) CollectInChildren(this, includeInactive, result);
            return result.ToArray();
        }

        static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> result)
        {
            var list = go.m_Components;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] is T found) result.Add(found);
            }
            var children = go.m_Transform.m_Children;
            for (int i = 0; i < children.Count; i++)
            {
                GameObject child = children[i].m_GameObject;
                if (!includeInactive && !child.m_ActiveSelf) continue;
                CollectInChildren(child, includeInactive, result);
            }
        }

        // ---- Primitives -------------------------------------------------------------------

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMeshes.Get(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if ((object)s_DefaultMaterial == null)
            {
                s_DefaultMaterial = new Material(Shader.Find("Standard"));
                s_DefaultMaterial.name = "Default-Material";
            }
            go.AddComponent<MeshRenderer>().sharedMaterial = s_DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                {
                    var box = go.AddComponent<BoxCollider>();
                    box.center = Vector3.zero;
                    box.size = new Vector3(1f, 1f, 1f);
                    break;
                }
                case PrimitiveType.Sphere:
                {
                    var sphere = go.AddComponent<SphereCollider>();
                    sphere.center = Vector3.zero;
                    sphere.radius = 0.5f;
                    break;
                }
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                {
                    var capsule = go.AddComponent<CapsuleCollider>();
                    capsule.center = Vector3.zero;
                    capsule.radius = 0.5f;
                    capsule.height = 2f;
                    capsule.direction = 1;
                    break;
                }
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }
    }
}
