// Stand-in for Unity's runtime (headless): MeshFilter, Renderer and its plain kinds (MeshRenderer,
// LineRenderer, TrailRenderer, ParticleSystemRenderer). Nothing is drawn; bounds are computed.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        private Mesh m_SharedMesh;

        public Mesh sharedMesh
        {
            get { return m_SharedMesh; }
            set { m_SharedMesh = value; }
        }
    }

    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_Materials = Array.Empty<Material>();
        private ShadowCastingMode m_ShadowCastingMode = ShadowCastingMode.On;
        private bool m_ReceiveShadows = true;
        private bool m_ForceRenderingOff;
        private bool m_HasCustomBounds;
        private Bounds m_CustomBounds;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                // Sets the first slot, making one if there is none.
                var mats = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                mats[0] = value;
                m_Materials = mats;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        }

        public ShadowCastingMode shadowCastingMode
        {
            get { return m_ShadowCastingMode; }
            set { m_ShadowCastingMode = value; }
        }

        public bool receiveShadows
        {
            get { return m_ReceiveShadows; }
            set { m_ReceiveShadows = value; }
        }

        public bool forceRenderingOff
        {
            get { return m_ForceRenderingOff; }
            set { m_ForceRenderingOff = value; }
        }

        // The box in the renderer's own space (the root bone's for a skinned mesh); setting it
        // overrides the one computed from the mesh.
        public Bounds localBounds
        {
            get { return m_HasCustomBounds ? m_CustomBounds : Internal_LocalBounds(); }
            set { m_CustomBounds = value; m_HasCustomBounds = true; }
        }

        // The box in world space.
        public Bounds bounds
        {
            get
            {
                if (m_HasCustomBounds) return TransformBounds(Internal_BoundsSpace(), m_CustomBounds);
                return Internal_WorldBounds();
            }
        }

        internal void Internal_ClearCustomBounds()
        {
            m_HasCustomBounds = false;
        }

        internal virtual Bounds Internal_LocalBounds()
        {
            return default(Bounds);
        }

        internal virtual Matrix4x4 Internal_BoundsSpace()
        {
            return transform.localToWorldMatrix;
        }

        internal virtual Bounds Internal_WorldBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        // The box around a box carried by a matrix (Unity's transformed AABB).
        internal static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center);
            Vector3 e = b.extents;
            var ext = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }

        internal override void Internal_OnCloned(Component source)
        {
            m_Materials = (Material[])m_Materials.Clone();
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds Internal_LocalBounds()
        {
            var mf = GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            return mesh != null ? mesh.bounds : default(Bounds);
        }

        internal override Bounds Internal_WorldBounds()
        {
            var mf = GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null) return new Bounds(transform.position, Vector3.zero);
            return TransformBounds(transform.localToWorldMatrix, mesh.bounds);
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = { new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f) };
        private bool m_UseWorldSpace = true;
        private float m_WidthMultiplier = 1f;

        public int positionCount
        {
            get { return m_Positions.Length; }
            set
            {
                if (value < 0) value = 0;
                var p = new Vector3[value];
                Array.Copy(m_Positions, p, Math.Min(value, m_Positions.Length));
                m_Positions = p;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            // Unity logs an error for an index out of range and changes nothing.
            if (index < 0 || index >= m_Positions.Length) return;
            m_Positions[index] = position;
        }

        public bool useWorldSpace
        {
            get { return m_UseWorldSpace; }
            set { m_UseWorldSpace = value; }
        }

        public float widthMultiplier
        {
            get { return m_WidthMultiplier; }
            set { m_WidthMultiplier = value; }
        }

        internal override Bounds Internal_LocalBounds()
        {
            return PointBounds(m_UseWorldSpace ? transform.worldToLocalMatrix : Matrix4x4.identity);
        }

        internal override Bounds Internal_WorldBounds()
        {
            return PointBounds(m_UseWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix);
        }

        // The points' box, grown by half the line's width on every side.
        private Bounds PointBounds(Matrix4x4 m)
        {
            if (m_Positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
            var b = new Bounds(m.MultiplyPoint3x4(m_Positions[0]), Vector3.zero);
            for (int i = 1; i < m_Positions.Length; i++) b.Encapsulate(m.MultiplyPoint3x4(m_Positions[i]));
            b.Expand(m_WidthMultiplier);
            return b;
        }

        internal override void Internal_OnCloned(Component source)
        {
            base.Internal_OnCloned(source);
            m_Positions = (Vector3[])m_Positions.Clone();
        }
    }

    /// <summary>
    /// No bounds are computed here: bounds is a zero-size box at the transform's position and
    /// localBounds an empty box at the origin, while Unity's trail renderer bounds enclose its
    /// trail.
    /// </summary>
    public sealed class TrailRenderer : Renderer
    {
    }

    /// <summary>
    /// As with TrailRenderer, bounds stay a zero-size box at the transform's position, while in
    /// Unity they enclose the particles.
    /// </summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
    }
}
