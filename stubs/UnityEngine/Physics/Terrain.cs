// Stand-in for Unity's runtime (headless): Terrain, TerrainData, TerrainLayer and TerrainCollider
// (a heightfield: each grid cell is two triangles split along the diagonal from its lowest corner).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
    }

    /// <summary>
    /// Heights on a square grid (0..1, scaled by size.y), the terrain's size and its splat maps.
    /// Heights are indexed [z, x] as in Unity.
    /// </summary>
    public sealed class TerrainData : Object
    {
        int m_Res = 33;
        float[] m_Heights = new float[33 * 33];
        Vector3 m_Size = new Vector3(32f, 1f, 32f);
        int m_AlphaRes = 512;
        float[,,] m_Alphamaps;
        TerrainLayer[] m_Layers = new TerrainLayer[0];

        /// <summary>Samples per side; Unity keeps it at 2^n + 1 between 33 and 4097. Setting it clears
        /// the heights and keeps the size.</summary>
        public int heightmapResolution
        {
            get { return m_Res; }
            set
            {
                int p = 1;
                while (p * 2 <= value - 1) p *= 2;
                // The nearer of the powers of two around value - 1.
                if (value - 1 - p > p * 2 - (value - 1)) p *= 2;
                int res = Math.Clamp(p + 1, 33, 4097);
                m_Res = res;
                m_Heights = new float[res * res];
            }
        }

        public Vector3 size
        {
            get { return m_Size; }
            set { m_Size = value; }
        }

        public int alphamapResolution
        {
            get { return m_AlphaRes; }
            set
            {
                m_AlphaRes = Math.Clamp(value, 16, 2048);
                m_Alphamaps = null;
            }
        }

        public TerrainLayer[] terrainLayers
        {
            get { return (TerrainLayer[])m_Layers.Clone(); }
            set { m_Layers = value != null ? (TerrainLayer[])value.Clone() : new TerrainLayer[0]; }
        }

        /// <summary>Writes heights[z, x] (0..1) from sample (xBase, yBase) on.</summary>
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            if (heights == null) throw new NullReferenceException();
            int h = heights.GetLength(0), w = heights.GetLength(1);
            if (xBase < 0 || yBase < 0 || xBase + w > m_Res || yBase + h > m_Res)
                throw new ArgumentException("Trying to access out-of-bounds terrain height information.");
            for (int z = 0; z < h; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    float v = heights[z, x];
                    m_Heights[(yBase + z) * m_Res + xBase + x] = v < 0f ? 0f : v > 1f ? 1f : v;
                }
            }
        }

        /// <summary>Writes the splat weights map[z, x, layer] from texel (x, y) on.</summary>
        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            if (map == null) throw new NullReferenceException();
            int layers = map.GetLength(2);
            if (m_Alphamaps == null || m_Alphamaps.GetLength(2) != layers) m_Alphamaps = new float[m_AlphaRes, m_AlphaRes, layers];
            int h = Math.Min(map.GetLength(0), m_AlphaRes - y), w = Math.Min(map.GetLength(1), m_AlphaRes - x);
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    for (int l = 0; l < layers; l++)
                        m_Alphamaps[y + j, x + i, l] = map[j, i, l];
        }

        /// <summary>Height (world units above the terrain) at normalized coordinates, interpolated
        /// on the grid's triangles as Unity does.</summary>
        public float GetInterpolatedHeight(float x, float y)
        {
            return Internal_Sample(x, y, out _);
        }

        /// <summary>Slope in degrees at normalized coordinates: the angle of the normal (a Sobel
        /// filter on the heights, interpolated between samples) from straight up.</summary>
        public float GetSteepness(float x, float y)
        {
            float fx = Clamp01(x) * (m_Res - 1), fz = Clamp01(y) * (m_Res - 1);
            int lx = Math.Min((int)fx, m_Res - 2), lz = Math.Min((int)fz, m_Res - 2);
            float u = fx - lx, v = fz - lz;
            Vector3 n0 = Vector3.Lerp(SobelNormal(lx, lz), SobelNormal(lx + 1, lz), u);
            Vector3 n1 = Vector3.Lerp(SobelNormal(lx, lz + 1), SobelNormal(lx + 1, lz + 1), u);
            Vector3 n = Vector3.Lerp(n0, n1, v).normalized;
            return (float)(Math.Acos(Math.Clamp(n.y, -1f, 1f)) * (180.0 / Math.PI));
        }

        Vector3 SobelNormal(int x, int z)
        {
            float dx = -H(x - 1, z - 1) - 2f * H(x - 1, z) - H(x - 1, z + 1) + H(x + 1, z - 1) + 2f * H(x + 1, z) + H(x + 1, z + 1);
            float dz = -H(x - 1, z - 1) - 2f * H(x, z - 1) - H(x + 1, z - 1) + H(x - 1, z + 1) + 2f * H(x, z + 1) + H(x + 1, z + 1);
            dx /= m_Size.x / (m_Res - 1);
            dz /= m_Size.z / (m_Res - 1);
            return new Vector3(-dx, 8f, -dz).normalized;
        }

        // Height in world units at a sample, the indices clamped into the grid.
        float H(int x, int z)
        {
            x = Math.Clamp(x, 0, m_Res - 1);
            z = Math.Clamp(z, 0, m_Res - 1);
            return m_Heights[z * m_Res + x] * m_Size.y;
        }

        static float Clamp01(float v)
        {
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }

        internal int Internal_Resolution { get { return m_Res; } }

        internal float Internal_Height(int x, int z)
        {
            return H(x, z);
        }

        // Height and normal of the triangle under normalized (x, z).
        internal float Internal_Sample(float x, float z, out Vector3 normal)
        {
            float fx = Clamp01(x) * (m_Res - 1), fz = Clamp01(z) * (m_Res - 1);
            int lx = Math.Min((int)fx, m_Res - 2), lz = Math.Min((int)fz, m_Res - 2);
            float u = fx - lx, v = fz - lz;
            float h00 = H(lx, lz), h11 = H(lx + 1, lz + 1);
            float sx = m_Size.x / (m_Res - 1), sz = m_Size.z / (m_Res - 1);
            if (u > v)
            {
                float h10 = H(lx + 1, lz);
                normal = new Vector3(-(h10 - h00) / sx, 1f, -(h11 - h10) / sz).normalized;
                return h00 + (h10 - h00) * u + (h11 - h10) * v;
            }
            float h01 = H(lx, lz + 1);
            normal = new Vector3(-(h11 - h01) / sx, 1f, -(h01 - h00) / sz).normalized;
            return h00 + (h11 - h01) * u + (h01 - h00) * v;
        }
    }

    public sealed class Terrain : Behaviour
    {
        // Unity's terrainData; src/ reaches it only through CreateTerrainGameObject.
        internal TerrainData Internal_Data;

        public Material materialTemplate { get; set; }
        public float basemapDistance { get; set; } = 1000f;
        public float heightmapPixelError { get; set; } = 5f;

        /// <summary>Ground height under worldPosition, relative to the terrain's own position.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            TerrainData data = Internal_Data;
            if (data == null) return 0f;
            Vector3 p = transform.position, size = data.size;
            float nx = size.x != 0f ? (worldPosition.x - p.x) / size.x : 0f;
            float nz = size.z != 0f ? (worldPosition.z - p.z) / size.z : 0f;
            return data.GetInterpolatedHeight(nx, nz);
        }

        /// <summary>A GameObject named "Terrain" holding a Terrain and a TerrainCollider on the data.</summary>
        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            var go = new GameObject("Terrain");
            go.AddComponent<Terrain>().Internal_Data = assignTerrain;
            go.AddComponent<TerrainCollider>();
            return go;
        }
    }

    /// <summary>
    /// The heightfield of the Terrain on the same object, placed at the object's position (terrains
    /// are not rotated or scaled). Solid below the surface for overlaps; rays hit its top side.
    /// </summary>
    public class TerrainCollider : Collider
    {
        TerrainData m_Data;
        Vector3 m_Origin;
        int m_Res;
        float m_Sx, m_Sz, m_Sy;
        static readonly List<Vector3> s_Tris = new List<Vector3>(256);

        internal override void Internal_Shape()
        {
            Terrain terrain = GetComponent<Terrain>();
            m_Data = (object)terrain != null ? terrain.Internal_Data : null;
            m_Origin = transform.position;
            if (m_Data == null)
            {
                Internal_SetBounds(m_Origin, m_Origin);
                return;
            }
            Vector3 size = m_Data.size;
            m_Res = m_Data.Internal_Resolution;
            m_Sx = size.x / (m_Res - 1);
            m_Sz = size.z / (m_Res - 1);
            m_Sy = size.y;
            Internal_SetBounds(m_Origin, m_Origin + size);
        }

        bool Ready
        {
            get { return m_Data != null && m_Sx > 0f && m_Sz > 0f && m_Res == m_Data.Internal_Resolution; }
        }

        /// <summary>World ground height and surface normal at (x, z); false off the terrain.</summary>
        internal bool Internal_Ground(float x, float z, out float y, out Vector3 normal)
        {
            y = 0f;
            normal = Vector3.up;
            if (!Ready) return false;
            float nx = (x - m_Origin.x) / (m_Sx * (m_Res - 1)), nz = (z - m_Origin.z) / (m_Sz * (m_Res - 1));
            if (nx < 0f || nx > 1f || nz < 0f || nz > 1f) return false;
            y = m_Origin.y + m_Data.Internal_Sample(nx, nz, out normal);
            return true;
        }

        // Cells under a world XZ rectangle; false when it misses the terrain.
        bool Cells(float x0, float z0, float x1, float z1, out int ix0, out int iz0, out int ix1, out int iz1)
        {
            float w = m_Sx * (m_Res - 1), l = m_Sz * (m_Res - 1);
            ix0 = iz0 = ix1 = iz1 = 0;
            if (x1 < m_Origin.x || z1 < m_Origin.z || x0 > m_Origin.x + w || z0 > m_Origin.z + l) return false;
            ix0 = Math.Clamp((int)Math.Floor((x0 - m_Origin.x) / m_Sx), 0, m_Res - 2);
            ix1 = Math.Clamp((int)Math.Floor((x1 - m_Origin.x) / m_Sx), 0, m_Res - 2);
            iz0 = Math.Clamp((int)Math.Floor((z0 - m_Origin.z) / m_Sz), 0, m_Res - 2);
            iz1 = Math.Clamp((int)Math.Floor((z1 - m_Origin.z) / m_Sz), 0, m_Res - 2);
            return true;
        }

        void HeightRange(int ix0, int iz0, int ix1, int iz1, out float lo, out float hi)
        {
            lo = float.PositiveInfinity;
            hi = float.NegativeInfinity;
            for (int z = iz0; z <= iz1 + 1; z++)
            {
                for (int x = ix0; x <= ix1 + 1; x++)
                {
                    float h = m_Data.Internal_Height(x, z);
                    if (h < lo) lo = h;
                    if (h > hi) hi = h;
                }
            }
            lo += m_Origin.y;
            hi += m_Origin.y;
        }

        Vector3 Vertex(int x, int z)
        {
            return new Vector3(m_Origin.x + x * m_Sx, m_Origin.y + m_Data.Internal_Height(x, z), m_Origin.z + z * m_Sz);
        }

        // Two triangles a cell, wound so that the front face looks up.
        void Gather(int ix0, int iz0, int ix1, int iz1, List<Vector3> tris)
        {
            for (int z = iz0; z <= iz1; z++)
            {
                for (int x = ix0; x <= ix1; x++)
                {
                    Vector3 v00 = Vertex(x, z), v10 = Vertex(x + 1, z), v01 = Vertex(x, z + 1), v11 = Vertex(x + 1, z + 1);
                    tris.Add(v00); tris.Add(v11); tris.Add(v10);
                    tris.Add(v00); tris.Add(v01); tris.Add(v11);
                }
            }
        }

        // Marches the ray (or the sphere of radius r) over the cells it crosses, a few cells at a
        // time, skipping stretches that pass above the highest sample.
        bool March(Vector3 o, Vector3 d, float r, float maxT, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity;
            n = Vector3.zero;
            Vector3 size = new Vector3(m_Sx * (m_Res - 1), m_Sy, m_Sz * (m_Res - 1));
            Vector3 half = size * 0.5f + new Vector3(r, r, r);
            if (!PhysicsGeometry.RayBox(o - (m_Origin + size * 0.5f), d, half, maxT, out float t0, out float t1, out _)) return false;
            bool twoSided = Physics.queriesHitBackfaces;
            float step = 4f * Math.Min(m_Sx, m_Sz);
            for (float ta = t0; ta <= t1; ta += step)
            {
                float tb = Math.Min(ta + step, t1);
                Vector3 p0 = o + d * ta, p1 = o + d * tb;
                if (!Cells(Math.Min(p0.x, p1.x) - r, Math.Min(p0.z, p1.z) - r, Math.Max(p0.x, p1.x) + r, Math.Max(p0.z, p1.z) + r,
                    out int ix0, out int iz0, out int ix1, out int iz1)) continue;
                HeightRange(ix0, iz0, ix1, iz1, out float lo, out float hi);
                if (Math.Min(p0.y, p1.y) - r > hi) continue;
                if (!twoSided && Math.Max(p0.y, p1.y) + r < lo) continue;
                Gather(ix0, iz0, ix1, iz1, s_Tris);
                if (r > 0f) PhysicsGeometry.SweepTriangles(s_Tris, o, r, d, maxT, twoSided, ref t, ref n);
                else PhysicsGeometry.RayTriangles(s_Tris, o, d, maxT, twoSided, ref t, ref n);
                s_Tris.Clear();
                if (t <= tb) break;
                if (tb >= t1) break;
            }
            return t <= maxT;
        }

        internal override bool Internal_Ray(Vector3 o, Vector3 d, float maxT, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            return Ready && March(o, d, 0f, maxT, out t, out n);
        }

        internal override bool Internal_Sweep(Vector3 o, float r, Vector3 d, float maxT, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            if (!Ready) return false;
            if (Internal_OverlapSphere(o, r))
            {
                if (!Internal_Ground(o.x, o.z, out _, out n)) n = Vector3.up;
                return true;
            }
            return March(o, d, r, maxT, out t, out n);
        }

        internal override bool Internal_OverlapSphere(Vector3 c, float r)
        {
            if (!Ready) return false;
            // Below the surface is inside the terrain.
            if (Internal_Ground(c.x, c.z, out float g, out _) && c.y - r <= g) return true;
            if (!Cells(c.x - r, c.z - r, c.x + r, c.z + r, out int ix0, out int iz0, out int ix1, out int iz1)) return false;
            HeightRange(ix0, iz0, ix1, iz1, out _, out float hi);
            if (c.y - r > hi) return false;
            Gather(ix0, iz0, ix1, iz1, s_Tris);
            bool hit = PhysicsGeometry.SphereNearTriangles(s_Tris, c, r);
            s_Tris.Clear();
            return hit;
        }

        internal override bool Internal_OverlapCapsule(Vector3 a, Vector3 b, float r)
        {
            if (!Ready) return false;
            if (Internal_Ground(a.x, a.z, out float ga, out _) && a.y - r <= ga) return true;
            if (Internal_Ground(b.x, b.z, out float gb, out _) && b.y - r <= gb) return true;
            Vector3 min = Vector3.Min(a, b), max = Vector3.Max(a, b);
            if (!Cells(min.x - r, min.z - r, max.x + r, max.z + r, out int ix0, out int iz0, out int ix1, out int iz1)) return false;
            HeightRange(ix0, iz0, ix1, iz1, out _, out float hi);
            if (min.y - r > hi) return false;
            Gather(ix0, iz0, ix1, iz1, s_Tris);
            bool hit = PhysicsGeometry.SegmentNearTriangles(s_Tris, a, b, r);
            s_Tris.Clear();
            return hit;
        }
    }
}
