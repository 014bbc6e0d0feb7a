// Stand-in for Unity's runtime (headless): the geometry behind the physics queries (ray, sphere
// sweep and distance tests against spheres, capsules, boxes and triangles).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PhysicsGeometry
    {
        // Entry distance of a ray (unit direction d) into a sphere. False when it misses or starts
        // inside.
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f || b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - MathF.Sqrt(disc);
            return true;
        }

        // Entry distance of a ray into the capsule a-b of radius r: the nearest of the two end
        // spheres and the side of the cylinder between them. False when it misses or starts inside.
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            float best = float.PositiveInfinity;
            if (RaySphere(o, d, a, r, out float ta)) best = ta;
            if (RaySphere(o, d, b, r, out float tb) && tb < best) best = tb;
            Vector3 ba = b - a, oa = o - a;
            double baba = Vector3.Dot(ba, ba);
            if (baba > 1e-12)
            {
                double bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
                double A = baba - bard * bard;
                double B = baba * Vector3.Dot(d, oa) - baoa * bard;
                double C = baba * Vector3.Dot(oa, oa) - baoa * baoa - (double)r * r * baba;
                double h = B * B - A * C;
                if (A > 1e-9 * baba && C > 0.0 && h >= 0.0)
                {
                    double tc = (-B - Math.Sqrt(h)) / A, y = baoa + tc * bard;
                    if (tc >= 0.0 && y > 0.0 && y < baba && tc < best) best = (float)tc;
                }
            }
            t = best;
            return best < float.PositiveInfinity;
        }

        // Slab test of a ray against the box [-e, e] (in the box's frame). tmin is 0 when the
        // origin is inside; axis is the axis of the entry face (-1 when inside).
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 e, float maxT, out float tmin, out int axis)
        {
            return RayBox(o, d, e, maxT, out tmin, out _, out axis);
        }

        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 e, float maxT, out float tmin, out float tmax, out int axis)
        {
            tmin = 0f;
            axis = -1;
            tmax = maxT;
            return Slab(o.x, d.x, e.x, 0, ref tmin, ref tmax, ref axis)
                && Slab(o.y, d.y, e.y, 1, ref tmin, ref tmax, ref axis)
                && Slab(o.z, d.z, e.z, 2, ref tmin, ref tmax, ref axis);
        }

        static bool Slab(float o, float d, float e, int ax, ref float tmin, ref float tmax, ref int axis)
        {
            if (MathF.Abs(d) < 1e-12f) return o >= -e && o <= e;
            float inv = 1f / d, t1 = (-e - o) * inv, t2 = (e - o) * inv;
            if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
            if (t1 > tmin) { tmin = t1; axis = ax; }
            if (t2 < tmax) tmax = t2;
            return tmin <= tmax;
        }

        // World-space AABB slab test of the segment o + d*[0, maxT] against [min - r, max + r].
        internal static bool RayAabb(Vector3 o, Vector3 d, float maxT, Vector3 min, Vector3 max, float r)
        {
            float tmin = 0f, tmax = maxT;
            int axis = -1;
            return Slab(o.x - (min.x + max.x) * 0.5f, d.x, (max.x - min.x) * 0.5f + r, 0, ref tmin, ref tmax, ref axis)
                && Slab(o.y - (min.y + max.y) * 0.5f, d.y, (max.y - min.y) * 0.5f + r, 1, ref tmin, ref tmax, ref axis)
                && Slab(o.z - (min.z + max.z) * 0.5f, d.z, (max.z - min.z) * 0.5f + r, 2, ref tmin, ref tmax, ref axis);
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f) return a;
            float t = Vector3.Dot(p - a, ab) / len2;
            return a + ab * (t < 0f ? 0f : t > 1f ? 1f : t);
        }

        // Closest point on triangle abc (Real-Time Collision Detection, 5.1.5).
        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = va + vb + vc;
            if (MathF.Abs(denom) < 1e-30f) return a;
            float v = vb / denom, w = vc / denom;
            return a + ab * v + ac * w;
        }

        // Ray against triangle abc (Moller-Trumbore). The front face is the one whose normal
        // Cross(b - a, c - a) faces the ray; back faces count only when twoSided.
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, bool twoSided, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (twoSided ? det == 0f : det <= 0f) return false;
            float inv = 1f / det;
            Vector3 tv = o - a;
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 qv = Vector3.Cross(tv, e1);
            float v = Vector3.Dot(d, qv) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, qv) * inv;
            return t >= 0f;
        }

        internal static Vector3 TriangleNormal(Vector3 a, Vector3 b, Vector3 c)
        {
            return Vector3.Cross(b - a, c - a).normalized;
        }

        // Sweep of a sphere (centre o, radius r, unit direction d) against triangle abc. t = 0 is an
        // initial overlap; n is then the push-out direction. One-sided sweeps skip a triangle whose
        // plane has the centre behind it.
        internal static bool SweepTriangle(Vector3 o, float r, Vector3 d, float maxT, Vector3 a, Vector3 b, Vector3 c,
            bool twoSided, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            Vector3 fn = Vector3.Cross(b - a, c - a);
            float fl = fn.magnitude;
            if (fl < 1e-12f) return false;
            fn = fn / fl;
            float side = Vector3.Dot(o - a, fn);
            if (!twoSided && side < 0f) return false;
            Vector3 q = ClosestOnTriangle(o, a, b, c), sep = o - q;
            float dist2 = sep.sqrMagnitude;
            if (dist2 <= r * r)
            {
                n = dist2 > 1e-12f ? sep / MathF.Sqrt(dist2) : (side >= 0f ? fn : -fn);
                return true;
            }
            float best = float.PositiveInfinity;
            float s = side >= 0f ? 1f : -1f, approach = Vector3.Dot(d, fn) * s;
            if (approach < 0f)
            {
                float tp = (side * s - r) / -approach;
                if (tp >= 0f)
                {
                    Vector3 p = o + d * tp - fn * (s * r);
                    if (InsideTriangle(p, a, b, c, fn)) best = tp;
                }
            }
            if (RayCapsule(o, d, a, b, r, out float te) && te < best) best = te;
            if (RayCapsule(o, d, b, c, r, out te) && te < best) best = te;
            if (RayCapsule(o, d, c, a, r, out te) && te < best) best = te;
            if (best > maxT) return false;
            t = best;
            Vector3 at = o + d * t;
            n = (at - ClosestOnTriangle(at, a, b, c)).normalized;
            if (n.sqrMagnitude < 0.5f) n = -d;
            return true;
        }

        static bool InsideTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c, Vector3 fn)
        {
            return Vector3.Dot(Vector3.Cross(b - a, p - a), fn) >= 0f
                && Vector3.Dot(Vector3.Cross(c - b, p - b), fn) >= 0f
                && Vector3.Dot(Vector3.Cross(a - c, p - c), fn) >= 0f;
        }

        // Shortest distance between segment a-b and triangle tri (a convex function along the
        // segment, so a ternary search finds it). Stops early once it is within r.
        internal static bool SegmentNearTriangle(Vector3 a, Vector3 b, float r, Vector3 p0, Vector3 p1, Vector3 p2)
        {
            float r2 = r * r, lo = 0f, hi = 1f;
            if ((a - ClosestOnTriangle(a, p0, p1, p2)).sqrMagnitude <= r2) return true;
            if ((b - ClosestOnTriangle(b, p0, p1, p2)).sqrMagnitude <= r2) return true;
            if (RayTriangle(a, b - a, p0, p1, p2, true, out float tt) && tt <= 1f) return true;
            for (int i = 0; i < 40 && hi - lo > 1e-5f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                Vector3 q1 = a + (b - a) * m1, q2 = a + (b - a) * m2;
                float f1 = (q1 - ClosestOnTriangle(q1, p0, p1, p2)).sqrMagnitude;
                float f2 = (q2 - ClosestOnTriangle(q2, p0, p1, p2)).sqrMagnitude;
                if (f1 <= r2 || f2 <= r2) return true;
                if (f1 < f2) hi = m2; else lo = m1;
            }
            return false;
        }

        // --- Triangle soups (mesh and terrain triangles gathered three vertices each) -----------

        internal static bool RayTriangles(List<Vector3> tris, Vector3 o, Vector3 d, float maxT, bool twoSided,
            ref float best, ref Vector3 normal)
        {
            bool any = false;
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                if (RayTriangle(o, d, tris[i], tris[i + 1], tris[i + 2], twoSided, out float t) && t <= maxT && t < best)
                {
                    best = t;
                    normal = TriangleNormal(tris[i], tris[i + 1], tris[i + 2]);
                    any = true;
                }
            }
            return any;
        }

        internal static bool SweepTriangles(List<Vector3> tris, Vector3 o, float r, Vector3 d, float maxT, bool twoSided,
            ref float best, ref Vector3 normal)
        {
            bool any = false;
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                if (SweepTriangle(o, r, d, maxT, tris[i], tris[i + 1], tris[i + 2], twoSided, out float t, out Vector3 n) && t < best)
                {
                    best = t;
                    normal = n;
                    any = true;
                    if (t == 0f) break;
                }
            }
            return any;
        }

        internal static bool SphereNearTriangles(List<Vector3> tris, Vector3 c, float r)
        {
            float r2 = r * r;
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                if ((c - ClosestOnTriangle(c, tris[i], tris[i + 1], tris[i + 2])).sqrMagnitude <= r2) return true;
            }
            return false;
        }

        internal static bool SegmentNearTriangles(List<Vector3> tris, Vector3 a, Vector3 b, float r)
        {
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                if (SegmentNearTriangle(a, b, r, tris[i], tris[i + 1], tris[i + 2])) return true;
            }
            return false;
        }

        internal static Vector3 ClosestOnTriangles(List<Vector3> tris, Vector3 p)
        {
            Vector3 best = p;
            float bd = float.PositiveInfinity;
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                Vector3 q = ClosestOnTriangle(p, tris[i], tris[i + 1], tris[i + 2]);
                float d2 = (p - q).sqrMagnitude;
                if (d2 < bd) { bd = d2; best = q; }
            }
            return best;
        }
    }
}
