// Stand-in for Unity's runtime (headless): Object (names, destruction, null semantics, Instantiate,
// FindObjectsByType) and the small enums that go with it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        /// <summary>
        /// Only None and HideAndDontSave are declared in this stub, while Unity's HideFlags also
        /// has single members such as HideInHierarchy, NotEditable and DontSave.
        /// </summary>
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public class Object
    {
        static int s_NextId;

        // Creation order; also the hash code.
        internal int m_Id = System.Threading.Interlocked.Increment(ref s_NextId);
        internal bool Internal_Destroyed;
        // Destroy was called and the object goes at the end of the frame.
        internal bool m_PendingDestroy;
        // The object is being taken apart right now (guards re-entrant Destroy calls).
        internal bool m_Destroying;
        internal bool m_DontDestroyOnLoad;
        // Slot in Engine's registry of scene objects, -1 when not registered.
        internal int m_RegIndex = -1;
        internal string m_Name = "";
        HideFlags m_HideFlags;

        public string name
        {
            // A destroyed object still reports its stored name in this stub, whereas Unity throws
            // MissingReferenceException when name is read on a destroyed object.
            get
            {
                var c = this as Component;
                if (c != null && (object)c.m_GameObject != null) return c.m_GameObject.m_Name;
                return m_Name;
            }
            set
            {
                var c = this as Component;
                if (c != null && (object)c.m_GameObject != null) c.m_GameObject.m_Name = value;
                else m_Name = value;
            }
        }

        public HideFlags hideFlags
        {
            get { return m_HideFlags; }
            set { m_HideFlags = value; }
        }

        public override bool Equals(object other)
        {
            var o = other as Object;
            if ((object)o == null && other != null) return false;
            return CompareBaseObjects(this, o);
        }

        public override int GetHashCode()
        {
            return m_Id;
        }

        public override string ToString()
        {
            if (Internal_Destroyed) return "null";
            return name + " (" + GetType().FullName + ")";
        }

        static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lNull = (object)lhs == null;
            bool rNull = (object)rhs == null;
            if (lNull && rNull) return true;
            if (rNull) return lhs.Internal_Destroyed;
            if (lNull) return rhs.Internal_Destroyed;
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y)
        {
            return CompareBaseObjects(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !CompareBaseObjects(x, y);
        }

        public static implicit operator bool(Object exists)
        {
            return (object)exists != null && !exists.Internal_Destroyed;
        }

        internal Object Internal_MemberwiseClone()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_Id = System.Threading.Interlocked.Increment(ref s_NextId);
            copy.Internal_Destroyed = false;
            copy.m_PendingDestroy = false;
            copy.m_Destroying = false;
            copy.m_DontDestroyOnLoad = false;
            copy.m_RegIndex = -1;
            return copy;
        }

        // ---- Destruction ------------------------------------------------------------------

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.Internal_Destroyed) return;
            if (t > 0f) Engine.DestroyDelayed(obj, t);
            else Engine.DestroyAtEndOfFrame(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj == null || obj.Internal_Destroyed) return;
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if ((object)target == null) return;
            // This stub marks any object, with no check that it is a root GameObject or a
            // component on one; Unity logs a warning in that case and does not apply
            // DontDestroyOnLoad.
            target.m_DontDestroyOnLoad = true;
        }

        // ---- Instantiate ------------------------------------------------------------------

        public static Object Instantiate(Object original)
        {
            return Engine.Instantiate(original, null, Engine.InstantiatePose.KeepWorld, default(Vector3), default(Quaternion));
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return Instantiate(original, parent, false);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return Engine.Instantiate(original, parent,
                instantiateInWorldSpace ? Engine.InstantiatePose.KeepWorld : Engine.InstantiatePose.KeepLocal,
                default(Vector3), default(Quaternion));
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Engine.Instantiate(original, null, Engine.InstantiatePose.Given, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Engine.Instantiate(original, parent, Engine.InstantiatePose.Given, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Instantiate((Object)original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation, parent);
        }

        // ---- Finding ----------------------------------------------------------------------

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            bool include = findObjectsInactive == FindObjectsInactive.Include;
            foreach (var o in Engine.Registry.Of(typeof(T)))
            {
                if (include || Engine.IsActiveSceneObject(o)) found.Add((T)o);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.m_Id.CompareTo(b.m_Id));
            return found.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var o in Engine.Registry.Of(typeof(T)))
            {
                if (Engine.IsActiveSceneObject(o)) return (T)o;
            }
            return null;
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            Object best = null;
            foreach (var o in Engine.Registry.Of(typeof(T)))
            {
                if (Engine.IsActiveSceneObject(o) && ((object)best == null || o.m_Id < best.m_Id)) best = o;
            }
            return (T)best;
        }
    }
}
