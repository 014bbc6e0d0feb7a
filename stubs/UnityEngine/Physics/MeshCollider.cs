// Stand-in for Unity's runtime (headless): MeshCollider (the mesh's triangles in world space, with
// a bounding volume tree over them).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Collides with the triangles of its mesh. As in Unity the mesh is baked when it is assigned
    /// (later edits to the Mesh need a new assignment). Convex colliders are treated as the same
    /// triangles.
    /// </summary>
    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        bool m_Assigned;
        bool m_Convex;
        Vector3[] m_Local = Array.Empty<Vector3>();
        int[] m_Indices = Array.Empty<int>();

        // World triangles for the transform last seen, and their tree.
        Matrix4x4 m_Matrix;
        bool m_HasWorld;
        Vector3[] m_World = Array.Empty<Vector3>();
        TriangleTree m_Tree;

        static readonly List<Vector3> s_Tris = new List<Vector3>(256);

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set
            {
                m_Mesh = value;
                m_Assigned = true;
                Bake();
            }
        }

        public bool convex
        {
            get { return m_Convex; }
            // This setter only stores the flag. It neither rebakes nor builds a hull, and in this
            // file only Internal_Closest reads it. Unity, by contrast, cooks a convex hull of the
            // mesh when convex is set.
            set { m_Convex = value; }
        }

        internal override void Internal_OnAdded()
        {
            // Unity takes the mesh of the object's MeshFilter when the collider is added.
            TakeFilterMesh();
            base.Internal_OnAdded();
        }

        internal override void Internal_OnCloned(Component source)
        {
            base.Internal_OnCloned(source);
            m_HasWorld = false;
            m_World = Array.Empty<Vector3>();
            m_Tree = null;
        }

        void TakeFilterMesh()
        {
            if (m_Assigned || (object)gameObject == null) return;
            MeshFilter mf = GetComponent<MeshFilter>();
            if ((object)mf != null && mf.sharedMesh != null)
            {
                m_Mesh = mf.sharedMesh;
                Bake();
            }
        }

        void Bake()
        {
            if (m_Mesh != null)
            {
                m_Local = m_Mesh.vertices ?? Array.Empty<Vector3>();
                int[] tris = m_Mesh.triangles ?? Array.Empty<int>();
                // Triangles that point past the vertex array are dropped, as the baking refuses them.
                var keep = new List<int>(tris.Length);
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    if ((uint)a >= (uint)m_Local.Length || (uint)b >= (uint)m_Local.Length || (uint)c >= (uint)m_Local.Length) continue;
                    keep.Add(a); keep.Add(b); keep.Add(c);
                }
                m_Indices = keep.ToArray();
            }
            else
            {
                m_Local = Array.Empty<Vector3>();
                m_Indices = Array.Empty<int>();
            }
            m_HasWorld = false;
            Physics.Internal_Touch(this);
        }

        internal override void Internal_Shape()
        {
            if (!m_Assigned && m_Mesh == null) TakeFilterMesh();
            Matrix4x4 m = transform.localToWorldMatrix;
            if (m_HasWorld && SameMatrix(m, m_Matrix)) return;
            m_Matrix = m;
            m_HasWorld = true;
            if (m_World.Length != m_Local.Length) m_World = new Vector3[m_Local.Length];
            for (int i = 0; i < m_Local.Length; i++) m_World[i] = m.MultiplyPoint3x4(m_Local[i]);
            m_Tree = new TriangleTree(m_World, m_Indices);
            if (m_Indices.Length == 0)
            {
                Vector3 p = m.MultiplyPoint3x4(Vector3.zero);
                Internal_SetBounds(p, p);
            }
            else Internal_SetBounds(m_Tree.RootMin, m_Tree.RootMax);
        }

        internal override bool Internal_Ray(Vector3 o, Vector3 d, float maxT, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity;
            n = Vector3.zero;
            if (m_Tree == null) return false;
            m_Tree.GatherRay(o, d, maxT, 0f, s_Tris);
            bool hit = PhysicsGeometry.RayTriangles(s_Tris, o, d, maxT, Physics.queriesHitBackfaces, ref t, ref n);
            s_Tris.Clear();
            return hit;
        }

        internal override bool Internal_Sweep(Vector3 o, float r, Vector3 d, float maxT, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity;
            n = Vector3.zero;
            if (m_Tree == null) return false;
            m_Tree.GatherRay(o, d, maxT, r, s_Tris);
            bool hit = PhysicsGeometry.SweepTriangles(s_Tris, o, r, d, maxT, Physics.queriesHitBackfaces, ref t, ref n);
            s_Tris.Clear();
            return hit;
        }

        internal override bool Internal_OverlapSphere(Vector3 c, float r)
        {
            if (m_Tree == null) return false;
            Vector3 e = new Vector3(r, r, r);
            m_Tree.GatherBox(c - e, c + e, s_Tris);
            bool hit = PhysicsGeometry.SphereNearTriangles(s_Tris, c, r);
            s_Tris.Clear();
            return hit;
        }

        internal override bool Internal_OverlapCapsule(Vector3 a, Vector3 b, float r)
        {
            if (m_Tree == null) return false;
            Vector3 e = new Vector3(r, r, r);
            m_Tree.GatherBox(Vector3.Min(a, b) - e, Vector3.Max(a, b) + e, s_Tris);
            bool hit = PhysicsGeometry.SegmentNearTriangles(s_Tris, a, b, r);
            s_Tris.Clear();
            return hit;
        }

        // Unity answers ClosestPoint for convex meshes only (inside: the point itself); for others
        // it gives the point back.
        internal override Vector3 Internal_Closest(Vector3 p)
        {
            if (!m_Convex || m_Tree == null || m_Indices.Length == 0) return p;
            bool inside = true;
            for (int i = 0; i + 2 < m_Indices.Length && inside; i += 3)
            {
                Vector3 a = m_World[m_Indices[i]];
                Vector3 n = Vector3.Cross(m_World[m_Indices[i + 1]] - a, m_World[m_Indices[i + 2]] - a);
                if (Vector3.Dot(p - a, n) > 0f) inside = false;
            }
            if (inside) return p;
            m_Tree.GatherBox(m_Tree.RootMin, m_Tree.RootMax, s_Tris);
            Vector3 q = PhysicsGeometry.ClosestOnTriangles(s_Tris, p);
            s_Tris.Clear();
            return q;
        }
    }

    /// <summary>Bounding volume tree over triangles (median split, up to four per leaf).</summary>
    internal sealed class TriangleTree
    {
        readonly Vector3[] m_V;
        readonly int[] m_I;
        readonly int[] m_Order;
        Vector3[] m_Min = new Vector3[16], m_Max = new Vector3[16];
        int[] m_Left = new int[16], m_Right = new int[16], m_Start = new int[16], m_Count = new int[16];
        int m_Nodes;
        readonly int[] m_Stack = new int[128];

        internal Vector3 RootMin { get { return m_Min[0]; } }
        internal Vector3 RootMax { get { return m_Max[0]; } }

        internal TriangleTree(Vector3[] vertices, int[] indices)
        {
            m_V = vertices;
            m_I = indices;
            int n = indices.Length / 3;
            m_Order = new int[n];
            var centre = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                m_Order[i] = i;
                centre[i] = (vertices[indices[i * 3]] + vertices[indices[i * 3 + 1]] + vertices[indices[i * 3 + 2]]) / 3f;
            }
            Build(0, n, centre, new float[n]);
        }

        int Build(int start, int count, Vector3[] centre, float[] keys)
        {
            int node = m_Nodes++;
            if (node >= m_Min.Length)
            {
                int size = m_Min.Length * 2;
                Array.Resize(ref m_Min, size); Array.Resize(ref m_Max, size);
                Array.Resize(ref m_Left, size); Array.Resize(ref m_Right, size);
                Array.Resize(ref m_Start, size); Array.Resize(ref m_Count, size);
            }
            Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), max = -min;
            Vector3 cmin = min, cmax = max;
            for (int i = start; i < start + count; i++)
            {
                int t = m_Order[i] * 3;
                for (int k = 0; k < 3; k++)
                {
                    Vector3 v = m_V[m_I[t + k]];
                    min = Vector3.Min(min, v);
                    max = Vector3.Max(max, v);
                }
                cmin = Vector3.Min(cmin, centre[m_Order[i]]);
                cmax = Vector3.Max(cmax, centre[m_Order[i]]);
            }
            m_Min[node] = min;
            m_Max[node] = max;
            m_Start[node] = start;
            m_Count[node] = count;
            m_Left[node] = -1;
            if (count <= 4) return node;
            Vector3 ext = cmax - cmin;
            int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
            for (int i = start; i < start + count; i++) keys[i] = centre[m_Order[i]][axis];
            Array.Sort(keys, m_Order, start, count);
            int half = count / 2;
            int left = Build(start, half, centre, keys);
            int right = Build(start + half, count - half, centre, keys);
            m_Left[node] = left;
            m_Right[node] = right;
            return node;
        }

        void Emit(int node, List<Vector3> tris)
        {
            for (int i = m_Start[node]; i < m_Start[node] + m_Count[node]; i++)
            {
                int t = m_Order[i] * 3;
                tris.Add(m_V[m_I[t]]);
                tris.Add(m_V[m_I[t + 1]]);
                tris.Add(m_V[m_I[t + 2]]);
            }
        }

        // Triangles of the leaves that the segment o + d*[0, maxT], grown by r, passes through.
        internal void GatherRay(Vector3 o, Vector3 d, float maxT, float r, List<Vector3> tris)
        {
            if (m_Nodes == 0 || m_Count[0] == 0) return;
            int sp = 0;
            m_Stack[sp++] = 0;
            while (sp > 0)
            {
                int node = m_Stack[--sp];
                if (!PhysicsGeometry.RayAabb(o, d, maxT, m_Min[node], m_Max[node], r)) continue;
                if (m_Left[node] < 0) { Emit(node, tris); continue; }
                m_Stack[sp++] = m_Left[node];
                m_Stack[sp++] = m_Right[node];
            }
        }

        internal void GatherBox(Vector3 min, Vector3 max, List<Vector3> tris)
        {
            if (m_Nodes == 0 || m_Count[0] == 0) return;
            int sp = 0;
            m_Stack[sp++] = 0;
            while (sp > 0)
            {
                int node = m_Stack[--sp];
                Vector3 a = m_Min[node], b = m_Max[node];
                if (a.x > max.x || b.x < min.x || a.y > max.y || b.y < min.y || a.z > max.z || b.z < min.z) continue;
                if (m_Left[node] < 0) { Emit(node, tris); continue; }
                m_Stack[sp++] = m_Left[node];
                m_Stack[sp++] = m_Right[node];
            }
        }
    }
}
