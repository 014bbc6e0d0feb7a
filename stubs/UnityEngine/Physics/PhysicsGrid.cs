// Stand-in for Unity's runtime (headless): the physics broad phase, a grid of square cells over X/Z
// in which each collider is filed under the cells its world box covers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Narrows physics queries to candidate colliders by filing each collider's world box under the
    /// 16-unit X/Z cells it covers; a collider spanning 32 or more cells, or with a non-finite box,
    /// goes into a separate list that both gathers test directly. File must follow a bounds update:
    /// it re-files only when the cells or the large flag change, and Unfile undoes it. Each gather
    /// bumps a stamp so that a collider enters Candidates once, and the list holds only until the
    /// next gather or Reset. GatherBox walks the caller's list instead once the cell count exceeds
    /// it, and GatherRay clips the segment to the world box grown by r, then steps one cell length
    /// at a time.
    /// </summary>
    internal static class PhysicsGrid
    {
        const float CellSize = 16f;
        // Colliders wider than this many cells (terrains, big meshes) are kept in a list of their
        // own and always looked at.
        const int LargeCells = 32;

        static readonly Dictionary<long, List<Collider>> s_Cells = new Dictionary<long, List<Collider>>();
        static readonly List<Collider> s_Large = new List<Collider>();
        static Vector3 s_WorldMin, s_WorldMax;
        static int s_Stamp;

        /// <summary>What the last Gather found, each collider once.</summary>
        internal static readonly List<Collider> Candidates = new List<Collider>();

        static PhysicsGrid()
        {
            Reset();
        }

        internal static void Reset()
        {
            s_Cells.Clear();
            s_Large.Clear();
            Candidates.Clear();
            s_WorldMin = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            s_WorldMax = -s_WorldMin;
        }

        static long Key(int x, int z)
        {
            return ((long)x << 32) ^ (uint)z;
        }

        static int CellOf(float v)
        {
            double c = Math.Floor(v / CellSize);
            return c < -1e9 ? -1000000000 : c > 1e9 ? 1000000000 : (int)c;
        }

        /// <summary>Files the collider under the cells of its box (after a sync).</summary>
        internal static void File(Collider c)
        {
            Vector3 min = c.Internal_Min, max = c.Internal_Max;
            bool finite = !float.IsNaN(min.x + min.z + max.x + max.z) && !float.IsInfinity(min.x + min.z + max.x + max.z);
            int x0 = finite ? CellOf(min.x) : 0, z0 = finite ? CellOf(min.z) : 0;
            int x1 = finite ? CellOf(max.x) : 0, z1 = finite ? CellOf(max.z) : 0;
            bool large = !finite || (long)x1 - x0 >= LargeCells || (long)z1 - z0 >= LargeCells;
            if (finite)
            {
                s_WorldMin = Vector3.Min(s_WorldMin, min);
                s_WorldMax = Vector3.Max(s_WorldMax, max);
            }
            if (c.Internal_Filed && c.Internal_Large == large
                && (large || (x0 == c.Internal_X0 && z0 == c.Internal_Z0 && x1 == c.Internal_X1 && z1 == c.Internal_Z1))) return;
            Unfile(c);
            c.Internal_Filed = true;
            c.Internal_Large = large;
            c.Internal_X0 = x0;
            c.Internal_Z0 = z0;
            c.Internal_X1 = x1;
            c.Internal_Z1 = z1;
            if (large)
            {
                s_Large.Add(c);
                return;
            }
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    if (!s_Cells.TryGetValue(Key(x, z), out List<Collider> cell))
                    {
                        cell = new List<Collider>(4);
                        s_Cells.Add(Key(x, z), cell);
                    }
                    cell.Add(c);
                }
            }
        }

        internal static void Unfile(Collider c)
        {
            if (!c.Internal_Filed) return;
            c.Internal_Filed = false;
            if (c.Internal_Large)
            {
                s_Large.Remove(c);
                return;
            }
            for (int x = c.Internal_X0; x <= c.Internal_X1; x++)
            {
                for (int z = c.Internal_Z0; z <= c.Internal_Z1; z++)
                {
                    if (s_Cells.TryGetValue(Key(x, z), out List<Collider> cell)) cell.Remove(c);
                }
            }
        }

        static void Visit(Collider c)
        {
            if (c.Internal_Stamp == s_Stamp) return;
            c.Internal_Stamp = s_Stamp;
            Candidates.Add(c);
        }

        static bool BoxTouches(Collider c, Vector3 min, Vector3 max, bool terrainByPlan)
        {
            Vector3 a = c.Internal_Min, b = c.Internal_Max;
            if (a.x > max.x || b.x < min.x || a.z > max.z || b.z < min.z) return false;
            return (a.y <= max.y && b.y >= min.y) || (terrainByPlan && c is TerrainCollider);
        }

        /// <summary>Colliders whose boxes touch [min, max] (terrains by ground plan only, when
        /// asked). `all` is walked instead when the box is wider than the grid is worth.</summary>
        internal static void GatherBox(Vector3 min, Vector3 max, bool terrainByPlan, List<Collider> all)
        {
            s_Stamp++;
            Candidates.Clear();
            for (int i = 0; i < s_Large.Count; i++)
            {
                if (BoxTouches(s_Large[i], min, max, terrainByPlan)) Visit(s_Large[i]);
            }
            int x0 = CellOf(Math.Max(min.x, s_WorldMin.x)), x1 = CellOf(Math.Min(max.x, s_WorldMax.x));
            int z0 = CellOf(Math.Max(min.z, s_WorldMin.z)), z1 = CellOf(Math.Min(max.z, s_WorldMax.z));
            if (x1 < x0 || z1 < z0) return;
            if (((long)x1 - x0 + 1) * ((long)z1 - z0 + 1) > all.Count)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Collider c = all[i];
                    if (c.Internal_Filed && !c.Internal_Large && c.Internal_Stamp != s_Stamp && BoxTouches(c, min, max, terrainByPlan)) Visit(c);
                }
                return;
            }
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    if (!s_Cells.TryGetValue(Key(x, z), out List<Collider> cell)) continue;
                    for (int i = 0; i < cell.Count; i++)
                    {
                        Collider c = cell[i];
                        if (c.Internal_Stamp != s_Stamp && BoxTouches(c, min, max, terrainByPlan)) Visit(c);
                    }
                }
            }
        }

        /// <summary>Colliders whose boxes, grown by r, the segment o + d*[0, maxT] meets (d a unit
        /// vector), walking the cells along it a cell's length at a time.</summary>
        internal static void GatherRay(Vector3 o, Vector3 d, float maxT, float r)
        {
            s_Stamp++;
            Candidates.Clear();
            for (int i = 0; i < s_Large.Count; i++)
            {
                Collider c = s_Large[i];
                if (PhysicsGeometry.RayAabb(o, d, maxT, c.Internal_Min, c.Internal_Max, r)) Visit(c);
            }
            if (!(s_WorldMin.x <= s_WorldMax.x)) return;
            Vector3 half = (s_WorldMax - s_WorldMin) * 0.5f + new Vector3(r, r, r);
            if (!PhysicsGeometry.RayBox(o - (s_WorldMin + s_WorldMax) * 0.5f, d, half, maxT, out float t0, out float t1, out _)) return;
            for (float ta = t0; ; ta += CellSize)
            {
                float tb = Math.Min(ta + CellSize, t1);
                Vector3 p0 = o + d * ta, p1 = o + d * tb;
                int x0 = CellOf(Math.Min(p0.x, p1.x) - r), x1 = CellOf(Math.Max(p0.x, p1.x) + r);
                int z0 = CellOf(Math.Min(p0.z, p1.z) - r), z1 = CellOf(Math.Max(p0.z, p1.z) + r);
                for (int x = x0; x <= x1; x++)
                {
                    for (int z = z0; z <= z1; z++)
                    {
                        if (!s_Cells.TryGetValue(Key(x, z), out List<Collider> cell)) continue;
                        for (int i = 0; i < cell.Count; i++)
                        {
                            Collider c = cell[i];
                            if (c.Internal_Stamp == s_Stamp) continue;
                            if (PhysicsGeometry.RayAabb(o, d, maxT, c.Internal_Min, c.Internal_Max, r)) Visit(c);
                        }
                    }
                }
                if (tb >= t1 || ta + CellSize <= ta) break;
            }
        }
    }
}
