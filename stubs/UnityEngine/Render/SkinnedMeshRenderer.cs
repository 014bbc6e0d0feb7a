// Stand-in for Unity's runtime (headless): SkinnedMeshRenderer (bones, bounds and BakeMesh, which
// poses the mesh on the CPU with its bones as Unity's skinning does).
using System;

namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh m_SharedMesh;
        private Transform[] m_Bones = Array.Empty<Transform>();
        private Transform m_RootBone;
        private bool m_UpdateWhenOffscreen;

        public Mesh sharedMesh
        {
            get { return m_SharedMesh; }
            set
            {
                m_SharedMesh = value;
                // A new mesh brings its own box.
                Internal_ClearCustomBounds();
            }
        }

        public Transform[] bones
        {
            get { return (Transform[])m_Bones.Clone(); }
            set { m_Bones = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone(); }
        }

        public Transform rootBone
        {
            get { return m_RootBone; }
            set { m_RootBone = value; }
        }

        public bool updateWhenOffscreen
        {
            get { return m_UpdateWhenOffscreen; }
            set { m_UpdateWhenOffscreen = value; }
        }

        // The mesh as the bones pose it now, in this renderer's space: its whole local space with
        // useScale, else its position and rotation only (the scale stays in the vertices).
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if ((object)mesh == null) throw new ArgumentNullException(nameof(mesh));
            Mesh src = m_SharedMesh;
            if (src == null) return;
            Transform t = transform;
            Matrix4x4 toSpace = useScale ? t.worldToLocalMatrix : Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            var verts = new Vector3[src.m_Vertices.Length];
            var norms = src.m_Normals.Length != 0 ? new Vector3[verts.Length] : Array.Empty<Vector3>();
            Skin(src, toSpace, verts, norms);
            mesh.Internal_SetBaked(src, verts, norms);
        }

        // Skins the mesh into the space of toSpace (which takes world space there): each vertex is
        // the weighted sum of its bones' localToWorld * bindpose applied to it.
        private void Skin(Mesh src, Matrix4x4 toSpace, Vector3[] verts, Vector3[] norms)
        {
            Vector3[] v = src.m_Vertices;
            Vector3[] n = src.m_Normals;
            BoneWeight[] w = src.m_BoneWeights;
            Matrix4x4[] bind = src.m_Bindposes;
            Transform[] bones = m_Bones;
            bool hasNormals = norms.Length != 0;
            if (bones.Length == 0 || w.Length != v.Length)
            {
                // Without bones the mesh sits on the renderer's transform.
                Matrix4x4 m = toSpace * transform.localToWorldMatrix;
                for (int i = 0; i < v.Length; i++) verts[i] = m.MultiplyPoint3x4(v[i]);
                if (hasNormals) for (int i = 0; i < n.Length; i++) norms[i] = Vector3.Normalize(m.MultiplyVector(n[i]));
                return;
            }
            var skin = new Matrix4x4[bones.Length];
            Matrix4x4 own = toSpace * transform.localToWorldMatrix;
            for (int k = 0; k < bones.Length; k++)
            {
                Transform bone = bones[k];
                Matrix4x4 bp = k < bind.Length ? bind[k] : Matrix4x4.identity;
                skin[k] = bone != null ? toSpace * bone.localToWorldMatrix * bp : own;
            }
            int count = skin.Length;
            for (int i = 0; i < v.Length; i++)
            {
                BoneWeight bw = w[i];
                Vector3 p = v[i];
                Vector3 sum = Vector3.zero;
                Vector3 nsum = Vector3.zero;
                Vector3 q = hasNormals ? n[i] : Vector3.zero;
                Accumulate(skin, count, bw.boneIndex0, bw.weight0, p, q, hasNormals, ref sum, ref nsum);
                Accumulate(skin, count, bw.boneIndex1, bw.weight1, p, q, hasNormals, ref sum, ref nsum);
                Accumulate(skin, count, bw.boneIndex2, bw.weight2, p, q, hasNormals, ref sum, ref nsum);
                Accumulate(skin, count, bw.boneIndex3, bw.weight3, p, q, hasNormals, ref sum, ref nsum);
                verts[i] = sum;
                if (hasNormals) norms[i] = Vector3.Normalize(nsum);
            }
        }

        private static void Accumulate(Matrix4x4[] skin, int count, int bone, float weight, Vector3 p, Vector3 q, bool normals, ref Vector3 sum, ref Vector3 nsum)
        {
            if (weight == 0f || (uint)bone >= (uint)count) return;
            Matrix4x4 m = skin[bone];
            sum.x += (m.m00 * p.x + m.m01 * p.y + m.m02 * p.z + m.m03) * weight;
            sum.y += (m.m10 * p.x + m.m11 * p.y + m.m12 * p.z + m.m13) * weight;
            sum.z += (m.m20 * p.x + m.m21 * p.y + m.m22 * p.z + m.m23) * weight;
            if (!normals) return;
            nsum.x += (m.m00 * q.x + m.m01 * q.y + m.m02 * q.z) * weight;
            nsum.y += (m.m10 * q.x + m.m11 * q.y + m.m12 * q.z) * weight;
            nsum.z += (m.m20 * q.x + m.m21 * q.y + m.m22 * q.z) * weight;
        }

        internal override Bounds Internal_LocalBounds()
        {
            return m_SharedMesh != null ? m_SharedMesh.bounds : default(Bounds);
        }

        // The box lives in the root bone's space (the renderer's own when there is no root bone).
        internal override Matrix4x4 Internal_BoundsSpace()
        {
            Transform space = m_RootBone != null ? m_RootBone : transform;
            return space.localToWorldMatrix;
        }

        internal override Bounds Internal_WorldBounds()
        {
            Mesh src = m_SharedMesh;
            if (src == null) return new Bounds(transform.position, Vector3.zero);
            if (m_UpdateWhenOffscreen && src.m_Vertices.Length > 0)
            {
                // Kept up to date: the box of the posed vertices.
                var verts = new Vector3[src.m_Vertices.Length];
                Skin(src, Matrix4x4.identity, verts, Array.Empty<Vector3>());
                Vector3 min = verts[0], max = verts[0];
                for (int i = 1; i < verts.Length; i++)
                {
                    Vector3 p = verts[i];
                    if (p.x < min.x) min.x = p.x; else if (p.x > max.x) max.x = p.x;
                    if (p.y < min.y) min.y = p.y; else if (p.y > max.y) max.y = p.y;
                    if (p.z < min.z) min.z = p.z; else if (p.z > max.z) max.z = p.z;
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
            return TransformBounds(Internal_BoundsSpace(), src.bounds);
        }

        internal override void Internal_OnCloned(Component source)
        {
            base.Internal_OnCloned(source);
            m_Bones = (Transform[])m_Bones.Clone();
        }
    }
}
