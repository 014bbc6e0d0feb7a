// Stand-in for Unity's runtime (headless): Collider and the primitive colliders (SphereCollider,
// BoxCollider, CapsuleCollider) with their world shapes.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A shape in the physics scene. The scene keeps each collider's world shape as of its last
    /// sync: every physics step, when it is added, enabled or edited, and after a
    /// CharacterController.Move (Unity syncs transform changes at the step too).
    /// </summary>
    public class Collider : Component
    {
        bool m_Enabled = true;
        bool m_IsTrigger;

        internal int Internal_Slot = -1;
        internal bool Internal_Pending;
        internal int Internal_Key;
        // World box as of the last sync, the transform it was read from, and the broad phase's
        // record of where the collider is filed (grid cells, or the list of large colliders).
        internal Vector3 Internal_Min, Internal_Max;
        internal Matrix4x4 Internal_Matrix;
        internal bool Internal_Synced;
        internal int Internal_X0, Internal_Z0, Internal_X1 = -1, Internal_Z1 = -1;
        internal bool Internal_Filed, Internal_Large;
        internal int Internal_Stamp;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; Physics.Internal_Touch(this); }
        }

        public bool isTrigger
        {
            get { return m_IsTrigger; }
            set { m_IsTrigger = value; }
        }

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Internal_Sync();
                return new Bounds((Internal_Min + Internal_Max) * 0.5f, Internal_Max - Internal_Min);
            }
        }

        /// <summary>The point of the collider nearest to position; position itself when inside.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Internal_Sync();
            return Internal_Closest(position);
        }

        /// <summary>Casts a ray against this collider alone (layers and triggers are not looked at).</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            Vector3 d = ray.direction;
            if (!Internal_Live || d.sqrMagnitude < 1e-12f) return false;
            Internal_Sync();
            if (!Internal_Ray(ray.origin, d, maxDistance, out float t, out Vector3 n)) return false;
            hitInfo = new RaycastHit(ray.origin + d * t, n, t, this);
            return true;
        }

        // ---- Scene hooks ----------------------------------------------------------------------

        internal override void Internal_OnAdded()
        {
            Physics.Internal_Add(this);
        }

        internal override void Internal_OnRemoved()
        {
            Physics.Internal_Remove(this);
        }

        internal override void Internal_OnCloned(Component source)
        {
            Internal_Slot = -1;
            Internal_Pending = false;
            Internal_Key = 0;
            Internal_Synced = false;
            Internal_Filed = false;
            Internal_Large = false;
        }

        internal bool Internal_Live
        {
            get { return m_Enabled && !Internal_Destroyed && (object)gameObject != null && gameObject.activeInHierarchy; }
        }

        internal void Internal_SetBounds(Vector3 min, Vector3 max)
        {
            Internal_Min = min;
            Internal_Max = max;
        }

        // ---- Shape tests (world space, unit directions), overridden by each shape ------------

        /// <summary>Reads the transform, recomputes the world shape and box and files the collider
        /// in the broad phase.</summary>
        internal void Internal_Sync()
        {
            Internal_Matrix = transform.localToWorldMatrix;
            Internal_Synced = true;
            Internal_Shape();
            if (Internal_Slot >= 0) PhysicsGrid.File(this);
        }

        /// <summary>Whether the transform changed since the last sync.</summary>
        internal bool Internal_Moved
        {
            get { return !Internal_Synced || !SameMatrix(transform.localToWorldMatrix, Internal_Matrix); }
        }

        // Affine matrices: the last row is always 0 0 0 1.
        internal static bool SameMatrix(Matrix4x4 a, Matrix4x4 b)
        {
            return a.m00 == b.m00 && a.m10 == b.m10 && a.m20 == b.m20 && a.m01 == b.m01 && a.m11 == b.m11 && a.m21 == b.m21
                && a.m02 == b.m02 && a.m12 == b.m12 && a.m22 == b.m22 && a.m03 == b.m03 && a.m13 == b.m13 && a.m23 == b.m23;
        }

        /// <summary>Recomputes the world shape and box from the transform.</summary>
        internal virtual void Internal_Shape()
        {
        }

        /// <summary>Entry hit of a ray; a ray that starts inside a solid shape does not hit it.</summary>
        internal virtual bool Internal_Ray(Vector3 o, Vector3 d, float maxT, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            return false;
        }

        /// <summary>Sweep of a sphere; t = 0 is an initial overlap, n then pushes the sphere out.</summary>
        internal virtual bool Internal_Sweep(Vector3 o, float r, Vector3 d, float maxT, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            return false;
        }

        internal virtual Vector3 Internal_Closest(Vector3 p)
        {
            return p;
        }

        internal virtual bool Internal_OverlapSphere(Vector3 c, float r)
        {
            return (c - Internal_Closest(c)).sqrMagnitude <= r * r;
        }

        // The distance to a convex shape is convex along the segment, so a ternary search finds
        // the nearest point of the segment.
        internal virtual bool Internal_OverlapCapsule(Vector3 a, Vector3 b, float r)
        {
            float r2 = r * r, lo = 0f, hi = 1f;
            if ((a - Internal_Closest(a)).sqrMagnitude <= r2 || (b - Internal_Closest(b)).sqrMagnitude <= r2) return true;
            for (int i = 0; i < 40 && hi - lo > 1e-5f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                Vector3 q1 = a + (b - a) * m1, q2 = a + (b - a) * m2;
                float f1 = (q1 - Internal_Closest(q1)).sqrMagnitude, f2 = (q2 - Internal_Closest(q2)).sqrMagnitude;
                if (f1 <= r2 || f2 <= r2) return true;
                if (f1 < f2) hi = m2; else lo = m1;
            }
            return false;
        }

        // ---- Capsule a-b of radius R (a sphere when a == b), shared by the round shapes --------

        internal static bool CapsuleRay(Vector3 a, Vector3 b, float R, Vector3 o, Vector3 d, float maxT, out float t, out Vector3 n)
        {
            n = Vector3.zero;
            t = 0f;
            if ((o - PhysicsGeometry.ClosestOnSegment(o, a, b)).sqrMagnitude <= R * R) return false;
            if (!PhysicsGeometry.RayCapsule(o, d, a, b, R, out t) || t > maxT) return false;
            Vector3 p = o + d * t;
            n = (p - PhysicsGeometry.ClosestOnSegment(p, a, b)).normalized;
            return true;
        }

        internal static bool CapsuleSweep(Vector3 a, Vector3 b, float R, Vector3 o, float r, Vector3 d, float maxT,
            out float t, out Vector3 n)
        {
            Vector3 sep = o - PhysicsGeometry.ClosestOnSegment(o, a, b);
            if (sep.sqrMagnitude <= (R + r) * (R + r))
            {
                t = 0f;
                n = sep.sqrMagnitude > 1e-12f ? sep.normalized : -d;
                return true;
            }
            return CapsuleRay(a, b, R + r, o, d, maxT, out t, out n);
        }

        internal static Vector3 CapsuleClosest(Vector3 a, Vector3 b, float R, Vector3 p)
        {
            Vector3 q = PhysicsGeometry.ClosestOnSegment(p, a, b), sep = p - q;
            float len = sep.magnitude;
            return len <= R ? p : q + sep * (R / len);
        }

        internal static float MaxAbs(float a, float b)
        {
            return Math.Max(Math.Abs(a), Math.Abs(b));
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;
        Vector3 m_WorldCenter;
        float m_WorldRadius;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; Physics.Internal_Touch(this); }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = value; Physics.Internal_Touch(this); }
        }

        internal override void Internal_Shape()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            m_WorldCenter = t.TransformPoint(m_Center);
            // Unity scales the radius by the largest axis of the scale.
            m_WorldRadius = Math.Abs(m_Radius) * MaxAbs(s.x, MaxAbs(s.y, s.z));
            Vector3 e = new Vector3(m_WorldRadius, m_WorldRadius, m_WorldRadius);
            Internal_SetBounds(m_WorldCenter - e, m_WorldCenter + e);
        }

        internal override bool Internal_Ray(Vector3 o, Vector3 d, float maxT, out float t, out Vector3 n)
        {
            return CapsuleRay(m_WorldCenter, m_WorldCenter, m_WorldRadius, o, d, maxT, out t, out n);
        }

        internal override bool Internal_Sweep(Vector3 o, float r, Vector3 d, float maxT, out float t, out Vector3 n)
        {
            return CapsuleSweep(m_WorldCenter, m_WorldCenter, m_WorldRadius, o, r, d, maxT, out t, out n);
        }

        internal override Vector3 Internal_Closest(Vector3 p)
        {
            return CapsuleClosest(m_WorldCenter, m_WorldCenter, m_WorldRadius, p);
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f, m_Height = 2f;
        int m_Direction = 1;
        Vector3 m_A, m_B;
        float m_WorldRadius;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; Physics.Internal_Touch(this); }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = value; Physics.Internal_Touch(this); }
        }

        public float height
        {
            get { return m_Height; }
            set { m_Height = value; Physics.Internal_Touch(this); }
        }

        /// <summary>The axis of the capsule: 0 X, 1 Y, 2 Z.</summary>
        public int direction
        {
            get { return m_Direction; }
            set { m_Direction = value; Physics.Internal_Touch(this); }
        }

        internal override void Internal_Shape()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 c = t.TransformPoint(m_Center);
            // The height scales with the capsule's axis, the radius with the larger of the others.
            float axisScale, radiusScale;
            Vector3 axis;
            if (m_Direction == 0) { axisScale = Math.Abs(s.x); radiusScale = MaxAbs(s.y, s.z); axis = Vector3.right; }
            else if (m_Direction == 2) { axisScale = Math.Abs(s.z); radiusScale = MaxAbs(s.x, s.y); axis = Vector3.forward; }
            else { axisScale = Math.Abs(s.y); radiusScale = MaxAbs(s.x, s.z); axis = Vector3.up; }
            m_WorldRadius = Math.Abs(m_Radius) * radiusScale;
            float half = Math.Max(Math.Abs(m_Height) * axisScale * 0.5f - m_WorldRadius, 0f);
            Vector3 up = t.rotation * axis * half;
            m_A = c - up;
            m_B = c + up;
            Vector3 e = new Vector3(m_WorldRadius, m_WorldRadius, m_WorldRadius);
            Internal_SetBounds(Vector3.Min(m_A, m_B) - e, Vector3.Max(m_A, m_B) + e);
        }

        internal override bool Internal_Ray(Vector3 o, Vector3 d, float maxT, out float t, out Vector3 n)
        {
            return CapsuleRay(m_A, m_B, m_WorldRadius, o, d, maxT, out t, out n);
        }

        internal override bool Internal_Sweep(Vector3 o, float r, Vector3 d, float maxT, out float t, out Vector3 n)
        {
            return CapsuleSweep(m_A, m_B, m_WorldRadius, o, r, d, maxT, out t, out n);
        }

        internal override Vector3 Internal_Closest(Vector3 p)
        {
            return CapsuleClosest(m_A, m_B, m_WorldRadius, p);
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center;
        Vector3 m_Size = Vector3.one;
        // World box: centre, unit axes and half extents along them.
        Vector3 m_C, m_X, m_Y, m_Z, m_E;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; Physics.Internal_Touch(this); }
        }

        public Vector3 size
        {
            get { return m_Size; }
            set { m_Size = value; Physics.Internal_Touch(this); }
        }

        internal override void Internal_Shape()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Quaternion q = t.rotation;
            m_C = t.TransformPoint(m_Center);
            m_X = q * Vector3.right;
            m_Y = q * Vector3.up;
            m_Z = q * Vector3.forward;
            m_E = new Vector3(Math.Abs(m_Size.x * s.x), Math.Abs(m_Size.y * s.y), Math.Abs(m_Size.z * s.z)) * 0.5f;
            Vector3 w = new Vector3(
                Math.Abs(m_X.x) * m_E.x + Math.Abs(m_Y.x) * m_E.y + Math.Abs(m_Z.x) * m_E.z,
                Math.Abs(m_X.y) * m_E.x + Math.Abs(m_Y.y) * m_E.y + Math.Abs(m_Z.y) * m_E.z,
                Math.Abs(m_X.z) * m_E.x + Math.Abs(m_Y.z) * m_E.y + Math.Abs(m_Z.z) * m_E.z);
            Internal_SetBounds(m_C - w, m_C + w);
        }

        Vector3 ToLocal(Vector3 p)
        {
            p = p - m_C;
            return new Vector3(Vector3.Dot(p, m_X), Vector3.Dot(p, m_Y), Vector3.Dot(p, m_Z));
        }

        Vector3 DirToLocal(Vector3 d)
        {
            return new Vector3(Vector3.Dot(d, m_X), Vector3.Dot(d, m_Y), Vector3.Dot(d, m_Z));
        }

        Vector3 DirToWorld(Vector3 l)
        {
            return m_X * l.x + m_Y * l.y + m_Z * l.z;
        }

        Vector3 Clamp(Vector3 l)
        {
            return new Vector3(Math.Clamp(l.x, -m_E.x, m_E.x), Math.Clamp(l.y, -m_E.y, m_E.y), Math.Clamp(l.z, -m_E.z, m_E.z));
        }

        internal override Vector3 Internal_Closest(Vector3 p)
        {
            return m_C + DirToWorld(Clamp(ToLocal(p)));
        }

        internal override bool Internal_Ray(Vector3 o, Vector3 d, float maxT, out float t, out Vector3 n)
        {
            n = Vector3.zero;
            Vector3 lo = ToLocal(o), ld = DirToLocal(d);
            if (!PhysicsGeometry.RayBox(lo, ld, m_E, maxT, out t, out int axis) || axis < 0) return false;
            Vector3 ln = Vector3.zero;
            ln[axis] = ld[axis] > 0f ? -1f : 1f;
            n = DirToWorld(ln);
            return true;
        }

        // Sweep against the box rounded by r (Real-Time Collision Detection, 5.5.7): the entry into
        // the box grown by r is the hit unless it lies by an edge or a corner, where the rounded
        // edges (capsules) decide.
        internal override bool Internal_Sweep(Vector3 o, float r, Vector3 d, float maxT, out float t, out Vector3 n)
        {
            Vector3 lo = ToLocal(o), ld = DirToLocal(d), sep = lo - Clamp(lo);
            if (sep.sqrMagnitude <= r * r)
            {
                t = 0f;
                if (sep.sqrMagnitude > 1e-12f) n = DirToWorld(sep.normalized);
                else
                {
                    // Inside: out through the nearest face.
                    int k = 0;
                    float least = float.PositiveInfinity;
                    for (int i = 0; i < 3; i++)
                    {
                        float depth = m_E[i] - Math.Abs(lo[i]);
                        if (depth < least) { least = depth; k = i; }
                    }
                    Vector3 ln = Vector3.zero;
                    ln[k] = lo[k] >= 0f ? 1f : -1f;
                    n = DirToWorld(ln);
                }
                return true;
            }
            n = Vector3.zero;
            Vector3 grown = m_E + new Vector3(r, r, r);
            if (!PhysicsGeometry.RayBox(lo, ld, grown, maxT, out t, out _)) return false;
            Vector3 p = lo + ld * t, corner = Vector3.zero;
            int outside = 0, inAxis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(p[i]) > m_E[i]) { outside++; corner[i] = p[i] > 0f ? m_E[i] : -m_E[i]; }
                else inAxis = i;
            }
            if (outside >= 2)
            {
                float best = float.PositiveInfinity;
                for (int k = 0; k < 3; k++)
                {
                    if (outside == 2 && k != inAxis) continue;
                    Vector3 a = corner, b = corner;
                    a[k] = -m_E[k];
                    b[k] = m_E[k];
                    if (PhysicsGeometry.RayCapsule(lo, ld, a, b, r, out float te) && te < best) best = te;
                }
                if (best > maxT) return false;
                t = best;
            }
            Vector3 at = lo + ld * t;
            Vector3 away = at - Clamp(at);
            n = away.sqrMagnitude > 1e-12f ? DirToWorld(away.normalized) : -d;
            return true;
        }
    }
}
