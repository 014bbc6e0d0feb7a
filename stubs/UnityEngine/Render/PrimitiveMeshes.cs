// Stand-in for Unity's runtime (headless): the built-in meshes of GameObject.CreatePrimitive, with
// Unity's sizes (cube 1, sphere diameter 1, capsule and cylinder height 2 radius 0.5, plane 10x10 on
// XZ facing up, quad 1x1 on XY facing -Z) and front faces wound clockwise, as Unity draws them.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PrimitiveMeshes
    {
        private static readonly Mesh[] s_Meshes = new Mesh[6];

        // One shared mesh per type, made again if it was destroyed.
        internal static Mesh Get(PrimitiveType type)
        {
            int i = (int)type;
            if (s_Meshes[i] == null) s_Meshes[i] = Build(type);
            return s_Meshes[i];
        }

        private static Mesh Build(PrimitiveType type)
        {
            var b = new Builder();
            switch (type)
            {
                // 24 segments by 16 rings give 17 rows of 25 vertices, 425 in all, while Unity's
                // built-in sphere has 515, so vertex and triangle counts of this sphere differ
                // from Unity's.
                case PrimitiveType.Sphere: b.Round(0.5f, 0f, 24, 16); break;
                case PrimitiveType.Capsule: b.Round(0.5f, 0.5f, 24, 16); break;
                case PrimitiveType.Cylinder: b.Cylinder(0.5f, 1f, 20); break;
                case PrimitiveType.Cube: b.Cube(); break;
                case PrimitiveType.Plane: b.Plane(10f, 10); break;
                case PrimitiveType.Quad: b.Quad(); break;
            }
            return Mesh.Internal_Build(type.ToString(), b.v.ToArray(), b.n.ToArray(), b.uv.ToArray(), b.t.ToArray());
        }

        private sealed class Builder
        {
            internal readonly List<Vector3> v = new List<Vector3>();
            internal readonly List<Vector3> n = new List<Vector3>();
            internal readonly List<Vector2> uv = new List<Vector2>();
            internal readonly List<int> t = new List<int>();

            private int Vert(Vector3 p, Vector3 normal, Vector2 tex)
            {
                v.Add(p);
                n.Add(normal);
                uv.Add(tex);
                return v.Count - 1;
            }

            // A triangle whose front faces `outward`; degenerate ones (at the poles) are left out.
            private void Tri(int a, int b, int c, Vector3 outward)
            {
                Vector3 cross = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (cross.sqrMagnitude < 1e-12f) return;
                if (Vector3.Dot(cross, outward) < 0f) { int s = b; b = c; c = s; }
                t.Add(a); t.Add(b); t.Add(c);
            }

            private void QuadTris(int a, int b, int c, int d, Vector3 outward)
            {
                // a-b-c-d around the quad.
                Tri(a, b, c, outward);
                Tri(a, c, d, outward);
            }

            internal void Cube()
            {
                Face(Vector3.forward, Vector3.left, Vector3.up);
                Face(Vector3.back, Vector3.right, Vector3.up);
                Face(Vector3.up, Vector3.right, Vector3.forward);
                Face(Vector3.down, Vector3.right, Vector3.back);
                Face(Vector3.left, Vector3.back, Vector3.up);
                Face(Vector3.right, Vector3.forward, Vector3.up);
            }

            private void Face(Vector3 normal, Vector3 u, Vector3 w)
            {
                Vector3 c = normal * 0.5f;
                int a = Vert(c - u * 0.5f - w * 0.5f, normal, new Vector2(0f, 0f));
                int b = Vert(c + u * 0.5f - w * 0.5f, normal, new Vector2(1f, 0f));
                int d = Vert(c + u * 0.5f + w * 0.5f, normal, new Vector2(1f, 1f));
                int e = Vert(c - u * 0.5f + w * 0.5f, normal, new Vector2(0f, 1f));
                QuadTris(a, b, d, e, normal);
            }

            // A sphere of the radius; for the capsule (half > 0) its top half is raised by half and its
            // bottom half lowered by half, with the equator ring doubled.
            internal void Round(float radius, float half, int segments, int rings)
            {
                int start = v.Count;
                int cols = segments + 1;
                int rows = half == 0f ? rings + 1 : rings + 2;
                float height = 2f * (radius + half);
                for (int r = 0; r < rows; r++)
                {
                    bool top = r <= rings / 2;
                    int k = half == 0f || top ? r : r - 1;
                    float shift = half == 0f ? 0f : top ? half : -half;
                    float theta = Mathf.PI * k / rings;
                    float y = Mathf.Cos(theta), s = Mathf.Sin(theta);
                    for (int c = 0; c < cols; c++)
                    {
                        float phi = 2f * Mathf.PI * c / segments;
                        var dir = new Vector3(s * Mathf.Cos(phi), y, s * Mathf.Sin(phi));
                        var p = dir * radius + new Vector3(0f, shift, 0f);
                        Vert(p, dir, new Vector2((float)c / segments, (p.y + height * 0.5f) / height));
                    }
                }
                for (int r = 0; r + 1 < rows; r++)
                {
                    for (int c = 0; c < segments; c++)
                    {
                        int a = start + r * cols + c, b = a + 1, d = a + cols, e = d + 1;
                        QuadTris(a, b, e, d, n[a] + n[b] + n[d] + n[e]);
                    }
                }
            }

            internal void Cylinder(float radius, float half, int segments)
            {
                for (int side = 0; side < 2; side++)
                {
                    int start = v.Count;
                    for (int c = 0; c <= segments; c++)
                    {
                        float phi = 2f * Mathf.PI * c / segments;
                        var dir = new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi));
                        Vert(dir * radius + new Vector3(0f, side == 0 ? half : -half, 0f), dir, new Vector2((float)c / segments, side == 0 ? 1f : 0f));
                    }
                    if (side == 1)
                    {
                        int top = start - (segments + 1);
                        for (int c = 0; c < segments; c++)
                        {
                            QuadTris(top + c, top + c + 1, start + c + 1, start + c, n[top + c] + n[top + c + 1]);
                        }
                    }
                }
                for (int cap = 0; cap < 2; cap++)
                {
                    Vector3 normal = cap == 0 ? Vector3.up : Vector3.down;
                    float y = cap == 0 ? half : -half;
                    int center = Vert(new Vector3(0f, y, 0f), normal, new Vector2(0.5f, 0.5f));
                    for (int c = 0; c <= segments; c++)
                    {
                        float phi = 2f * Mathf.PI * c / segments;
                        float x = Mathf.Cos(phi), z = Mathf.Sin(phi);
                        Vert(new Vector3(x * radius, y, z * radius), normal, new Vector2(0.5f + x * 0.5f, 0.5f + z * 0.5f));
                    }
                    for (int c = 0; c < segments; c++) Tri(center, center + 1 + c, center + 2 + c, normal);
                }
            }

            internal void Plane(float size, int cells)
            {
                for (int j = 0; j <= cells; j++)
                {
                    for (int i = 0; i <= cells; i++)
                    {
                        float x = size * 0.5f - size * i / cells, z = size * 0.5f - size * j / cells;
                        Vert(new Vector3(x, 0f, z), Vector3.up, new Vector2((float)i / cells, (float)j / cells));
                    }
                }
                for (int j = 0; j < cells; j++)
                {
                    for (int i = 0; i < cells; i++)
                    {
                        int a = j * (cells + 1) + i;
                        QuadTris(a, a + 1, a + cells + 2, a + cells + 1, Vector3.up);
                    }
                }
            }

            internal void Quad()
            {
                Vert(new Vector3(-0.5f, -0.5f, 0f), Vector3.back, new Vector2(0f, 0f));
                Vert(new Vector3(0.5f, -0.5f, 0f), Vector3.back, new Vector2(1f, 0f));
                Vert(new Vector3(-0.5f, 0.5f, 0f), Vector3.back, new Vector2(0f, 1f));
                Vert(new Vector3(0.5f, 0.5f, 0f), Vector3.back, new Vector2(1f, 1f));
                t.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
            }
        }
    }
}
