// Stand-in for Unity's runtime (headless): Transform (hierarchy, local TRS, world values through the
// parent chain with Unity's formulas) and Space.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        // World values are cached and recomputed when stale. A node whose caches are both invalid
        // has all its descendants invalid as well, so invalidation stops there.
        bool m_PoseValid;
        bool m_MatrixValid;
        Vector3 m_WorldPosition;
        Quaternion m_WorldRotation;
        Matrix4x4 m_LocalToWorld;

        internal Transform()
        {
        }

        void Invalidate()
        {
            if (!m_PoseValid && !m_MatrixValid) return;
            m_PoseValid = false;
            m_MatrixValid = false;
            for (int i = 0; i < m_Children.Count; i++) m_Children[i].Invalidate();
        }

        void EnsurePose()
        {
            if (m_PoseValid) return;
            if ((object)m_Parent == null)
            {
                m_WorldPosition = m_LocalPosition;
                m_WorldRotation = m_LocalRotation;
            }
            else
            {
                m_Parent.EnsurePose();
                m_WorldRotation = m_Parent.m_WorldRotation * m_LocalRotation;
                m_WorldPosition = m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            }
            m_PoseValid = true;
        }

        // ---- Local values -----------------------------------------------------------------

        public Vector3 localPosition
        {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; Invalidate(); }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = value; Invalidate(); }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; Invalidate(); }
        }

        public Vector3 localEulerAngles
        {
            get { return m_LocalRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value.x, value.y, value.z); }
        }

        // ---- World values -----------------------------------------------------------------

        public Vector3 position
        {
            get { EnsurePose(); return m_WorldPosition; }
            set
            {
                m_LocalPosition = (object)m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
                Invalidate();
            }
        }

        public Quaternion rotation
        {
            get { EnsurePose(); return m_WorldRotation; }
            set
            {
                m_LocalRotation = (object)m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
                Invalidate();
            }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value.x, value.y, value.z); }
        }

        public Vector3 lossyScale
        {
            get
            {
                // Unity's lossy scale: the diagonal of the world rotation-and-scale matrix with the
                // world rotation taken out.
                Matrix4x4 m = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(m[0, 0], m[1, 1], m[2, 2]);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (!m_MatrixValid)
                {
                    Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                    m_LocalToWorld = (object)m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
                    m_MatrixValid = true;
                }
                return m_LocalToWorld;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get { return localToWorldMatrix.inverse; }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value, Vector3.up); }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
            set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            if ((object)m_Parent == null)
            {
                m_LocalPosition = position;
                m_LocalRotation = rotation;
            }
            else
            {
                m_LocalPosition = m_Parent.InverseTransformPoint(position);
                m_LocalRotation = Quaternion.Inverse(m_Parent.rotation) * rotation;
            }
            Invalidate();
        }

        // ---- Hierarchy --------------------------------------------------------------------

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount
        {
            get { return m_Children.Count; }
        }

        public Transform GetChild(int index)
        {
            // This stub throws ArgumentOutOfRangeException for an index out of range, whereas
            // Unity throws UnityException with the same message.
            if (index < 0 || index >= m_Children.Count)
                throw new System.ArgumentOutOfRangeException("index", "Transform child out of bounds");
            return m_Children[index];
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent != null && parent.Internal_Destroyed) parent = null;
            if (ReferenceEquals(parent, m_Parent)) return;
            // A transform cannot become a child of itself or of one of its children.
            if ((object)parent != null && parent.IsChildOf(this)) return;

            bool wasActive = m_GameObject.activeInHierarchy;
            Vector3 worldPosition = default(Vector3);
            Quaternion worldRotation = default(Quaternion);
            Matrix4x4 worldMatrix = default(Matrix4x4);
            if (worldPositionStays)
            {
                worldPosition = position;
                worldRotation = rotation;
                worldMatrix = localToWorldMatrix;
            }

            Internal_Link(parent);
            if (worldPositionStays) Internal_SetWorld(worldPosition, worldRotation, worldMatrix);

            bool nowActive = m_GameObject.activeInHierarchy;
            if (wasActive != nowActive) Engine.OnHierarchyActiveChanged(m_GameObject, nowActive);
        }

        // Hangs this transform under parent (null: the root) keeping its local values, with no
        // activation messages.
        internal void Internal_Link(Transform parent)
        {
            if ((object)m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if ((object)parent != null) parent.m_Children.Add(this);
            GameObject.Internal_HierarchyChanged();
            Invalidate();
        }

        // Sets the local values so that the world position, rotation and rotation-and-scale matrix
        // are the given ones under the current parent.
        internal void Internal_SetWorld(Vector3 worldPosition, Quaternion worldRotation, Matrix4x4 worldMatrix)
        {
            if ((object)m_Parent == null)
            {
                m_LocalPosition = worldPosition;
                m_LocalRotation = worldRotation;
            }
            else
            {
                m_LocalPosition = m_Parent.InverseTransformPoint(worldPosition);
                m_LocalRotation = Quaternion.Inverse(m_Parent.rotation) * worldRotation;
            }
            // The scale that keeps the world rotation-and-scale matrix, read as Unity does.
            Matrix4x4 toParent = (object)m_Parent == null ? Matrix4x4.identity : m_Parent.worldToLocalMatrix;
            Matrix4x4 m = Matrix4x4.Rotate(Quaternion.Inverse(m_LocalRotation)) * toParent * worldMatrix;
            m_LocalScale = new Vector3(m[0, 0], m[1, 1], m[2, 2]);
            Invalidate();
        }

        internal void Internal_CopyLocal(Transform source)
        {
            m_LocalPosition = source.m_LocalPosition;
            m_LocalRotation = source.m_LocalRotation;
            m_LocalScale = source.m_LocalScale;
            Invalidate();
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                var children = current.m_Children;
                for (int i = 0; i < children.Count; i++)
                {
                    if (children[i].name == part) { next = children[i]; break; }
                }
                if ((object)next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            if ((object)parent == null) return false;
            for (Transform t = this; (object)t != null; t = t.m_Parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        public IEnumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        sealed class Enumerator : IEnumerator
        {
            readonly Transform m_Outer;
            int m_Index = -1;

            internal Enumerator(Transform outer)
            {
                m_Outer = outer;
            }

            public object Current
            {
                get { return m_Outer.GetChild(m_Index); }
            }

            public bool MoveNext()
            {
                return ++m_Index < m_Outer.childCount;
            }

            public void Reset()
            {
                m_Index = -1;
            }
        }

        // ---- Space conversions ------------------------------------------------------------

        public Vector3 TransformPoint(Vector3 position)
        {
            return localToWorldMatrix.MultiplyPoint3x4(position);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            return localToWorldMatrix.MultiplyVector(vector);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            // Down the parent chain as Unity does; a zero scale gives zero instead of infinity.
            Vector3 p = (object)m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            p = p - m_LocalPosition;
            p = Quaternion.Inverse(m_LocalRotation) * p;
            return InverseScale(p, m_LocalScale);
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = (object)m_Parent == null ? vector : m_Parent.InverseTransformVector(vector);
            v = Quaternion.Inverse(m_LocalRotation) * v;
            return InverseScale(v, m_LocalScale);
        }

        static Vector3 InverseScale(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        // ---- Rotation helpers -------------------------------------------------------------

        public void LookAt(Transform target)
        {
            if ((object)target != null) LookAt(target.position, Vector3.up);
        }

        public void LookAt(Transform target, Vector3 worldUp)
        {
            if ((object)target != null) LookAt(target.position, worldUp);
        }

        public void LookAt(Vector3 worldPosition)
        {
            LookAt(worldPosition, Vector3.up);
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 forward = worldPosition - position;
            float mag = forward.magnitude;
            if (mag <= 1e-5f) return;
            Vector3 side = Vector3.Cross(worldUp, forward);
            if (side.sqrMagnitude > 1e-10f * forward.sqrMagnitude * worldUp.sqrMagnitude && worldUp.sqrMagnitude > 0f)
                rotation = Quaternion.LookRotation(forward, worldUp);
            else
                rotation = Quaternion.FromToRotation(Vector3.forward, forward / mag);
        }

        public void Rotate(Vector3 eulers)
        {
            Rotate(eulers, Space.Self);
        }

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion eulerRot = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * eulerRot;
            else
            {
                Quaternion r = rotation;
                rotation = r * (Quaternion.Inverse(r) * eulerRot * r);
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        }

        public void Rotate(Vector3 axis, float angle)
        {
            Rotate(axis, angle, Space.Self);
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) RotateAroundInternal(rotation * axis, angle);
            else RotateAroundInternal(axis, angle);
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Vector3 worldPos = position;
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            Vector3 dif = worldPos - point;
            dif = q * dif;
            worldPos = point + dif;
            position = worldPos;
            RotateAroundInternal(axis, angle);
        }

        void RotateAroundInternal(Vector3 worldAxis, float angle)
        {
            float mag = worldAxis.magnitude;
            if (mag <= 1e-6f) return;
            rotation = Quaternion.AngleAxis(angle, worldAxis / mag) * rotation;
        }
    }
}
