/*
 * Builds procedural mesh geometry by writing polygons into seven per-MP buffers, then merging them
 * in Bake. Nearly every primitive ends in FaceWorld, which triangulates a polygon with a flat
 * normal. Cyl is the exception: it writes its side quads straight into a buffer with radial
 * normals. The higher helpers are layered: Panels calls PanelAt, which calls Plate, which adds
 * cracks, a slot and rivets. Joint, Piston and Cable are built from Cyl, and Claw is built through
 * Loft. M is applied as each vertex is written, so set it before the calls it should affect. Bake
 * never clears the buffers, so call it once, after all geometry has been added.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Фабрика mesh'ей: каждый материал пишется в свою под-mesh, светящиеся части — в отдельную mesh.</summary>
    public class Kit
    {
        /// <summary>
        /// When true, large detailed plates get glowing crack lines instead of a dark slot; rivets
        /// are added either way.
        /// </summary>
        public bool Cracks;
        /// <summary>
        /// Indexed by casting an MP value to int; Bake relies on this, turning index i back into
        /// (MP)i for each submesh.
        /// </summary>
        readonly Buf[] bufs = new Buf[7];
        /// <summary>
        /// Read only at write time, so changing it later does not move vertices that were already
        /// added.
        /// </summary>
        public Matrix4x4 M = Matrix4x4.identity;

        public Kit()
        {
            for (int i = 0; i < bufs.Length; i++) bufs[i] = new Buf();
        }

        Vector3 T(Vector3 p) { return M.MultiplyPoint3x4(p); }

        /// <summary>
        /// The face's normal points away from outsideRef, so callers pass a point on the inner
        /// side, such as a ring midpoint or a spot below a plate.
        /// </summary>
        public void Face(MP m, Vector3 outsideRef, params Vector3[] pts)
        {
            var w = new Vector3[pts.Length];
            for (int i = 0; i < pts.Length; i++) w[i] = T(pts[i]);
            FaceWorld(m, T(outsideRef), w);
        }

        /// <summary>
        /// Makes one quad per side between each pair of neighbouring rings and orients it away from
        /// the midpoint of their two centres. It then caps both end rings, each facing away from
        /// its neighbour's centre. Needs at least two rings. With sides = 4, the quads span the
        /// angles 0, π/2, π and 3π/2.
        /// </summary>
        public void Loft(MP m, int sides, params Ring[] rings)
        {
            for (int i = 0; i < rings.Length - 1; i++)
            {
                Vector3 mid = (rings[i].c + rings[i + 1].c) * 0.5f;
                for (int s = 0; s < sides; s++)
                {
                    float a0 = s * Mathf.PI * 2 / sides, a1 = (s + 1) * Mathf.PI * 2 / sides;
                    Face(m, mid, rings[i].At(a0), rings[i].At(a1), rings[i + 1].At(a1), rings[i + 1].At(a0));
                }
            }
            Cap(m, sides, rings[0], rings[1].c);
            Cap(m, sides, rings[rings.Length - 1], rings[rings.Length - 2].c);
        }

        void Cap(MP m, int sides, Ring r, Vector3 inside)
        {
            // A ring that has collapsed in both w and h, such as a tapered tip, gets no cap.
            if (r.w < 0.002f && r.h < 0.002f) return;
            var pts = new Vector3[sides];
            for (int i = 0; i < sides; i++) pts[i] = r.At(i * Mathf.PI * 2 / sides);
            Face(m, inside, pts);
        }


        // ----------------------------------------------------- доменные хелперы

        /// <summary>Покрытие панелями по сетке nT×nA с обеих сторон (угол ±), со сдвигом рядов,
        /// разбросом и пропуском доли skip; разброс детерминирован по seed.</summary>
        public void Panels(Ring[] rings, int nT, int nA,
                           float a0, float a1, float t0, float t1,
                           System.Func<int, int, MP> color, float thick,
                           float fill = 0.92f, float skip = 0f, int seed = 1)
        {
            // Side −1 and +1 mirror the angle range across a = 0. The random seed below ignores
            // side, so both halves get identical skips and jitter.
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i < nA; i++)
                {
                    for (int j = 0; j < nT; j++)
                    {
                        // A fresh generator is made for each cell, so the layout depends only on
                        // seed, j and i and not on the order of calls. For example, seed 1, j = 2,
                        // i = 3 gives 7919 + 262 + 51 = 8232.
                        var h = new System.Random(seed * 7919 + j * 131 + i * 17);
                        if (h.NextDouble() < skip) continue;
                        float jt = (float)h.NextDouble() - 0.5f, ja = (float)h.NextDouble() - 0.5f;
                        // Gives odd columns a t-offset of 0.25 cell relative to even ones. After
                        // the −0.125, rows land at ∓0.125 cell, plus a jitter of up to ±0.05 cell.
                        float st = i % 2 * 0.5f;
                        float dt = (t1 - t0) / nT, da = (a1 - a0) / nA;
                        float tc = t0 + (j + 0.5f + st * 0.5f - 0.125f + jt * 0.10f) * dt;
                        float ac = side * (a0 + (i + 0.5f + ja * 0.10f) * da);
                        // Checkerboard: cells where j + i is even are 1.45 times thicker.
                        float bulge = (j + i) % 2 == 0 ? 1.45f : 1f;
                        // Scales fill by 1.18 to 1.26, so at the default 0.92 each plate is about
                        // 1.09 to 1.16 times its cell and overlaps its neighbours. h.Next(3) picks
                        // outline 0, 1 or 2.
                        PanelAt(rings, tc, ac, dt, da * side, color(j, i), thick * bulge,
                                fill * (1.22f + 0.08f * ja), h.Next(3));
                    }
                }
        }

        /// <summary>Точка поверхности: линейная интерполяция между соседними кольцами по t, угол a.</summary>
        public static Vector3 Surface(Ring[] rings, float t, float a)
        {
            // Maps a clamped t onto ring index space. With 5 rings, t = 0.6 gives s = 2.4: ring 2
            // blended 40% toward ring 3. At t = 1, i is clamped to 3 and the blend fraction of 1
            // returns ring 4 exactly.
            float s = Mathf.Clamp01(t) * (rings.Length - 1); int i = Mathf.Min((int)s, rings.Length - 2);
            return Vector3.Lerp(rings[i].At(a), rings[i + 1].At(a), s - i);
        }

        /// <summary>
        /// Same interpolation as Surface but on ring centres; PanelAt uses it to tell outward from
        /// inward.
        /// </summary>
        static Vector3 Axis(Ring[] rings, float t)
        {
            float s = Mathf.Clamp01(t) * (rings.Length - 1); int i = Mathf.Min((int)s, rings.Length - 2);
            return Vector3.Lerp(rings[i].c, rings[i + 1].c, s - i);
        }

        /// <summary>Панель t[tc±dt/2] a[ac±da/2]: frame из касательных самой поверхности, нормаль
        /// наружу от оси.</summary>
        public void PanelAt(Ring[] rings, float t, float a, float dt, float da, MP color, float thick,
                            float fill, int shape = 0)
        {
            Vector3 c = Surface(rings, t, a);
            // Central differences across the panel's own extent give the tangent along t (tv) and
            // along the angle (av). Their cross product is the surface normal.
            Vector3 tv = Surface(rings, t + dt * 0.5f, a) - Surface(rings, t - dt * 0.5f, a), av = Surface(rings, t, a + da * 0.5f) - Surface(rings, t, a - da * 0.5f); var nrm = Vector3.Cross(tv, av);
            // Tangents that are zero or parallel, as on a collapsed ring, leave no normal, so no
            // panel is drawn.
            if (nrm.sqrMagnitude < 1e-10f) return;
            nrm.Normalize(); if (Vector3.Dot(nrm, c - Axis(rings, t)) < 0f) nrm = -nrm;
            // tv becomes the plate's up direction. The angular span sets the half width and the t
            // span sets the half height, each scaled by fill.
            Plate(color, c, nrm, tv, av.magnitude * 0.5f * fill, tv.magnitude * 0.5f * fill, thick, shape);
        }

        /// <summary>Плоская пластина заданной формы с фаской: боковина, фаска и верхняя грань.
        /// На обычных материалах — трещины (при Cracks) или щель, плюс четыре заклёпки.</summary>
        public void Plate(MP m, Vector3 center, Vector3 normal, Vector3 up,
                          float hw, float hh, float thick, int shape = 0, float bevel = 0.2f)
        {
            normal.Normalize();
            // Removes any component of up along the normal. If up was parallel to the normal,
            // nothing is left and the plate is skipped.
            Vector3 upAxis = Vector3.ProjectOnPlane(up, normal).normalized;
            if (upAxis.sqrMagnitude < 0.01f) return;
            Vector3 sideAxis = Vector3.Cross(upAxis, normal);
            var s = Shapes2D[Mathf.Clamp(shape, 0, Shapes2D.Length - 1)];
            int vs = s.Length;
            // Bevel inset. For example, hw 0.2, hh 0.1, thick 0.05 and bevel 0.2 give min(0.035,
            // 0.02) = 0.02.
            float bv = Mathf.Min(thick * 0.7f, Mathf.Min(hw, hh) * bevel);
            // A point inside the plate; every face is oriented away from it.
            Vector3 below = center - normal * thick;
            var lower = new Vector3[vs]; var bot = new Vector3[vs]; var top = new Vector3[vs];
            for (int i = 0; i < vs; i++)
            {
                Vector3 o = sideAxis * (s[i].x * hw) + upAxis * (s[i].y * hh); Vector3 io = sideAxis * (s[i].x * Mathf.Max(0.01f, hw - bv)) + upAxis * (s[i].y * Mathf.Max(0.01f, hh - bv));
                // lower sits 0.6·thick below center so the skirt reaches into the surface beneath.
                // bot is the outer outline just under the bevel. top is the outline inset by bv at
                // full height.
                lower[i] = center + o - normal * thick * 0.6f; bot[i] = center + o + normal * (thick - bv); top[i] = center + io + normal * thick;
            }
            for (int i = 0; i < vs; i++)
            {
                int n = (i + 1) % vs;
                // Two quads per outline edge: the side wall, then the bevel slope up to the inset
                // top.
                Face(m, below, lower[i], lower[n], bot[n], bot[i]); Face(m, below, bot[i], bot[n], top[n], top[i]);
            }
            // The top is fan-triangulated from the first vertex, which covers the outline
            // correctly because every entry in Shapes2D is convex.
            Face(m, below, top);
            bool detailed = m != MP.Glow && m != MP.Dark && m != MP.Metal && m != MP.Bone;
            // Cracks start at an area of hw·hh over 0.02, but the slot and rivets need over 0.035.
            // Plates in between get cracks only.
            if (Cracks && detailed && hw * hh > 0.02f) CrackLines(center + normal * thick, normal, sideAxis, upAxis, hw, hh, shape, below, Mathf.Max(0.004f, thick * 0.05f));
            if (detailed && hw * hh > 0.035f)
            {
                Vector3 topC = center + normal * thick;
                float lift = Mathf.Max(0.003f, thick * 0.03f);
                if (!Cracks)
                {
                    // For hw 0.3 and hh 0.2, this gives a half width of 0.0074, a slot 0.06 above
                    // centre and a half length of 0.222.
                    float lipW = Mathf.Min(hw, hh) * 0.022f + 0.003f, dy = hh * 0.3f, plen = hw * 0.74f;
                    Vector3 pc = topC + normal * lift + upAxis * dy;
                    // Goes into the MP.Dark buffer whatever the plate's own m is, lifted slightly
                    // to sit just above the top face.
                    Face(MP.Dark, below, pc - sideAxis * plen - upAxis * lipW, pc + sideAxis * plen - upAxis * lipW,
                         pc + sideAxis * plen + upAxis * lipW, pc - sideAxis * plen + upAxis * lipW);
                }
                float rv = Mathf.Min(hw, hh) * 0.055f + 0.006f;
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                        Rivet(topC + sideAxis * (sx * hw * 0.6f) + upAxis * (sy * hh * 0.66f), normal, sideAxis, upAxis, rv, below);
            }
        }

        /// <summary>Светящаяся трещина: слегка зубчатая магистраль вдоль длинной стороны и одно
        /// изломанное ответвление от её середины. Около 12% пластин остаются без трещины.</summary>
        void CrackLines(Vector3 topC, Vector3 n, Vector3 u, Vector3 v, float hw, float hh, int shape, Vector3 inside, float lift)
        {
            // Seeded from the rounded position, so a plate at the same place always gets the same
            // crack. Abs on x gives plates mirrored across x = 0 matching cracks.
            var h = new System.Random(Mathf.RoundToInt(Mathf.Abs(topC.x) * 53f) + Mathf.RoundToInt(topC.y * 97f) * 31 + Mathf.RoundToInt(topC.z * 61f) * 17);
            if (h.NextDouble() < 0.12) return;
            // The spine runs along the longer half-extent. On a tall shape-4 plate it stops at 0.4
            // instead of 0.8, short of the pointed top.
            bool long2 = hh >= hw; float reach = shape == 4 && long2 ? 0.4f : 0.8f;
            float crackHalfWidth = Mathf.Clamp(Mathf.Min(hw, hh) * 0.05f, 0.007f, 0.026f);
            var spine = new List<Vector2>();
            for (int i = 0; i < 5; i++)
            {
                // Five spine points evenly spaced from −0.8 to reach. The ends jitter sideways at
                // scale 0.5 and the middle points at 0.9, up to ±0.3375 of the half extent.
                float dlong = Mathf.Lerp(-0.8f, reach, i / 4f);
                float j = (float)h.NextDouble() - 0.5f;
                float cn = i == 0 || i == 4 ? 0.5f : 0.9f;
                float jit = j * cn * 0.75f;
                spine.Add(long2 ? new Vector2(jit * hw, dlong * hh) : new Vector2(dlong * hw, jit * hh));
            }
            Vector3 lp = topC + n * lift;
            Strip(spine, crackHalfWidth, lp, u, v, inside);
            // ответвление: от середины магистрали к случайному краю
            float dirN = h.NextDouble() < 0.5 ? -1f : 1f;
            // The branch starts at the middle spine point. off lies in [−0.105, 0.245), biased
            // toward the positive side.
            Vector2 a = spine[2]; float off = ((float)h.NextDouble() - 0.3f) * 0.35f;
            Vector2 tip = long2 ? new Vector2(dirN * hw * 0.7f, a.y + off * hh) : new Vector2(a.x + off * hw, dirN * hh * 0.7f);
            // Bends the branch by offsetting its midpoint 0.12 half extents toward negative along
            // the spine.
            Vector2 mid = Vector2.Lerp(a, tip, 0.5f) + (long2 ? new Vector2(0f, -0.12f * hh) : new Vector2(-0.12f * hw, 0f));
            Strip(new List<Vector2> { a, mid, tip }, crackHalfWidth * 0.7f, lp, u, v, inside);
        }

        /// <summary>
        /// Turns a 2D polyline in the (u, v) plane at o into a ribbon of Glow quads. Each point's
        /// direction comes from its neighbours, one-sided at the ends, and the end points are
        /// narrowed to 30% width.
        /// </summary>
        void Strip(List<Vector2> p, float w, Vector3 o, Vector3 u, Vector3 v, Vector3 inside)
        {
            int k = p.Count; var lo = new Vector3[k]; var hi = new Vector3[k];
            for (int i = 0; i < k; i++)
            {
                Vector2 d = (p[Mathf.Min(i + 1, k - 1)] - p[Mathf.Max(i - 1, 0)]).normalized;
                Vector2 nrm = new Vector2(-d.y, d.x) * (i == 0 || i == k - 1 ? w * 0.3f : w);   // концы уже
                Vector2 A = p[i] + nrm, B = p[i] - nrm;
                lo[i] = o + u * A.x + v * A.y; hi[i] = o + u * B.x + v * B.y;
            }
            for (int i = 0; i < k - 1; i++) Face(MP.Glow, inside, lo[i], lo[i + 1], hi[i + 1], hi[i]);
        }

        /// <summary>
        /// A six-sided frustum in MP.Metal. The base ring has radius r and sits 0.2r below c; the
        /// top has radius 0.68r and sits 0.5r above.
        /// </summary>
        void Rivet(Vector3 c, Vector3 n, Vector3 u, Vector3 v, float r, Vector3 inside)
        {
            const int S = 6; var bot = new Vector3[S]; var top = new Vector3[S];
            for (int i = 0; i < S; i++)
            {
                float a = i * Mathf.PI * 2 / S; Vector3 d = u * Mathf.Cos(a) + v * Mathf.Sin(a);
                bot[i] = c + d * r - n * r * 0.2f; top[i] = c + d * r * 0.68f + n * r * 0.5f;
            }
            for (int i = 0; i < S; i++)
            {
                int j = (i + 1) % S;
                Face(MP.Metal, inside, bot[i], bot[j], top[j], top[i]);
            }
            Face(MP.Metal, inside, top);
        }

        /// <summary>Светящаяся полоса от a до b.</summary>
        public void GlowBar(Vector3 a, Vector3 b, Vector3 normal, float halfWidth, float thick = 0.025f)
        {
            // Outline 3 is a chamfered rectangle. Its up axis runs along b − a, and its half
            // height is half the segment length. Glow plates skip the crack, slot and rivet
            // detail.
            Plate(MP.Glow, (a + b) * 0.5f, normal, b - a, halfWidth, (b - a).magnitude * 0.5f, thick, shape: 3, bevel: 0.3f);
        }

        // -------------------------------------------- механика: цилиндры, суставы, поршни

        /// <summary>Усечённый конус a→b в трансформе M, нормали боковин радиальные, с крышками.</summary>
        public void Cyl(MP m, Vector3 a, Vector3 b, float ra, float rb, int sides = 12, bool caps = true)
        {
            Vector3 axis = b - a; if (axis.sqrMagnitude < 1e-8f) return;
            // The up hint changes when the axis is nearly vertical, so LookRotation never gets an
            // up vector parallel to the look direction.
            Quaternion rot = Quaternion.LookRotation(axis.normalized, Mathf.Abs(axis.normalized.y) > 0.95f ? Vector3.forward : Vector3.up);
            var buf = bufs[(int)m];
            // The axis is measured after M, so the side normals are radial in the output space.
            Vector3 l0 = T(a), lax = (T(b) - l0).normalized;
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2 / sides, a1 = (i + 1) * Mathf.PI * 2 / sides;
                Vector3 d0 = rot * new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0), d1 = rot * new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0);
                Vector3 p0 = T(a + d0 * ra), p1 = T(a + d1 * ra), p2 = T(b + d1 * rb), p3 = T(b + d0 * rb);
                // Normals come from the axis and ignore the taper, and neighbouring quads share
                // them, giving smooth shading. FaceWorld, by contrast, gives flat normals.
                Vector3 n0 = Vector3.ProjectOnPlane(p0 - l0, lax).normalized, n1 = Vector3.ProjectOnPlane(p1 - l0, lax).normalized;
                // Chooses the triangle winding so each quad's geometric facing agrees with its
                // radial normals.
                bool flip = Vector3.Dot(Vector3.Cross(p1 - p0, p3 - p0), n0 + n1) < 0f;
                int it = buf.v.Count;
                buf.v.Add(p0); buf.v.Add(p1); buf.v.Add(p2); buf.v.Add(p3);
                buf.n.Add(n0); buf.n.Add(n1); buf.n.Add(n1); buf.n.Add(n0);
                if (!flip) { buf.t.Add(it); buf.t.Add(it + 1); buf.t.Add(it + 2); buf.t.Add(it); buf.t.Add(it + 2); buf.t.Add(it + 3); }
                else { buf.t.Add(it); buf.t.Add(it + 2); buf.t.Add(it + 1); buf.t.Add(it); buf.t.Add(it + 3); buf.t.Add(it + 2); }
            }
            if (!caps) return;
            var A = new Vector3[sides]; var B = new Vector3[sides];
            for (int i = 0; i < sides; i++)
            {
                float ang = i * Mathf.PI * 2 / sides; Vector3 dd = rot * new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0);
                A[i] = a + dd * ra; B[i] = b + dd * rb;
            }
            // Caps pass untransformed points because Face applies M itself. Each cap faces away
            // from the opposite end and is skipped at a near-zero radius.
            if (ra > 0.002f) Face(m, b, A);
            if (rb > 0.002f) Face(m, a, B);
        }

        /// <summary>Сустав: ступенчатые цилиндры вдоль оси, hub — материал центральной втулки.</summary>
        public void Joint(Vector3 c, Vector3 axis, float r, float w, MP hub = MP.Metal)
        {
            axis.Normalize();
            // With w = 1, the stacked sections span −1 to 0.45 (Dark), 0.45 to 0.75 (Metal), 0.75
            // to 0.85 (Dark) and 0.85 to 1.15 (hub) along the axis.
            Cyl(MP.Dark, c - axis * w, c + axis * w * 0.45f, r, r * 0.94f, 16);
            Cyl(MP.Metal, c + axis * w * 0.45f, c + axis * w * 0.75f, r * 0.8f, r * 0.7f, 16);
            Cyl(MP.Dark, c + axis * w * 0.75f, c + axis * w * 0.85f, r * 0.55f, r * 0.5f, 12);
            Cyl(hub, c + axis * w * 0.85f, c + axis * w * 1.15f, r * 0.34f, r * 0.27f, 10);
        }

        /// <summary>Поршень: корпус, шток и манжета на стыке.</summary>
        public void Piston(Vector3 a, Vector3 b, float r)
        {
            Vector3 m = Vector3.Lerp(a, b, 0.52f);
            // The body runs to 52% of the length, the thinner rod covers the rest, and a collar of
            // radius 1.28r spans 0.45r before to 0.35r after the joint.
            Cyl(MP.Dark, a, m, r, r, 8); Cyl(MP.Metal, m, b, r * 0.58f, r * 0.58f, 8); Cyl(MP.Metal, m - (b - a).normalized * r * 0.45f, m + (b - a).normalized * r * 0.35f, r * 1.28f, r * 1.28f, 8);
        }

        // ------------------------------------------ конечности

        /// <summary>Коготь: кольца вдоль дуги, изогнутой к curlDir, сужение к кончику.</summary>
        public void Claw(MP m, Vector3 baseP, Vector3 dir, Vector3 curlDir, float len, float r, float curl, int sides = 6, int segs = 5)
        {
            dir.Normalize(); Vector3 side = Vector3.Cross(dir, curlDir);
            // When curlDir is parallel to dir their cross product vanishes, so a fixed axis that
            // isn't parallel to dir is used instead.
            if (side.sqrMagnitude < 0.0001f) side = Mathf.Abs(dir.y) > 0.7f ? Vector3.forward : Vector3.up;
            side.Normalize();
            var rings = new Ring[segs + 1];
            for (int i = 0; i <= segs; i++)
            {
                float t = i / (float)segs;
                // Points follow the parabola base + dir·len·t + curlDir·curl·len·t². The axis
                // below is its derivative, so each ring faces along the curve.
                Vector3 p = baseP + dir * (t * len) + curlDir * (curl * len * t * t);
                Vector3 axis = (dir * len + curlDir * (2 * curl * len * t)).normalized;
                // The radius falls from r to 0.002 as t^1.25, so the taper is gentle near the
                // base.
                float rr = Mathf.Lerp(r, 0.002f, Mathf.Pow(t, 1.25f));
                rings[i] = new Ring(p, rr, rr * 1.1f, 2f, Quaternion.LookRotation(axis, side));
            }
            Loft(m, sides, rings);
        }

        /// <summary>Кабель a→b из цилиндров с провисом bend·4t(1−t); крышка только у первого.</summary>
        public void Cable(MP m, Vector3 a, Vector3 b, Vector3 bend, float r, int segs = 8)
        {
            Vector3 prev = a;
            for (int i = 1; i <= segs; i++)
            {
                float t = i / (float)segs;
                // The sag 4t(1 − t) is 0 at both ends and exactly 1·bend at t = 0.5.
                Vector3 p = Vector3.Lerp(a, b, t) + bend * (4f * t * (1 - t));
                // Only the first segment is capped, which closes the start of the cable at a.
                Cyl(m, prev, p, r, r, 6, caps: i == 1); prev = p;
            }
        }

        // -------------------------------------------------------------------------- сборка mesh'а

        public Built Bake(string name)
        {
            var built = new Built();
            var parts = new List<MP>(); var verts = new List<Vector3>(); var norms = new List<Vector3>();
            var subs = new List<List<int>>();
            for (int i = 0; i < bufs.Length; i++)
            {
                // Glow and empty buffers are left out, so submesh indices need not match MP
                // values; parts records that mapping.
                if (i == (int)MP.Glow || bufs[i].t.Count == 0) continue;
                // Each buffer's indices are local to it, so they are shifted by the number of
                // vertices already merged.
                int baseV = verts.Count;
                verts.AddRange(bufs[i].v); norms.AddRange(bufs[i].n);
                var tris = new List<int>(bufs[i].t.Count);
                foreach (int k in bufs[i].t) tris.Add(k + baseV);
                subs.Add(tris); parts.Add((MP)i);
            }
            if (parts.Count > 0)
            {
                var mesh = new Mesh { name = name };
                // 16-bit indices stop at 65535, so larger meshes switch to 32-bit indices.
                if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(verts); mesh.SetNormals(norms);
                mesh.subMeshCount = subs.Count;
                for (int s = 0; s < subs.Count; s++) mesh.SetTriangles(subs[s], s);
                mesh.RecalculateBounds();
                built.main = mesh; built.parts = parts.ToArray();
            }
            var g = bufs[(int)MP.Glow];
            if (g.t.Count > 0)
            {
                var mesh = new Mesh { name = name + "_Luz" };
                if (g.v.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(g.v); mesh.SetNormals(g.n);
                mesh.SetTriangles(g.t, 0);
                mesh.RecalculateBounds();
                built.glow = mesh;
            }
            return built;
        }

        /// <summary>
        /// main is null when no non-Glow geometry was added, and glow is null when no Glow geometry
        /// was added. parts[i] is the MP value of submesh i of main.
        /// </summary>
        public class Built { public Mesh main, glow; public MP[] parts; }

        /// <summary>
        /// Convex outlines in [−1, 1], scaled by hw and hh. Entry 0 is a hexagon; 1 and 2 are
        /// mirror-image skewed hexagons; 3 is a chamfered rectangle; 4 is a pentagon pointed at +y.
        /// </summary>
        static readonly Vector2[][] Shapes2D =
        {
            new[] { new Vector2(-0.68f,1), new Vector2(0.68f,1), new Vector2(1,0.2f), new Vector2(0.8f,-1), new Vector2(-0.8f,-1), new Vector2(-1,0.2f) },
            new[] { new Vector2(-0.45f,1), new Vector2(0.85f,1), new Vector2(1,-0.25f), new Vector2(0.55f,-1), new Vector2(-0.85f,-1), new Vector2(-1,0.35f) },
            new[] { new Vector2(-0.85f,1), new Vector2(0.45f,1), new Vector2(1,0.35f), new Vector2(0.85f,-1), new Vector2(-0.55f,-1), new Vector2(-1,-0.25f) },
            new[] { new Vector2(-0.9f,1), new Vector2(0.9f,1), new Vector2(1,0.85f), new Vector2(1,-0.85f), new Vector2(0.9f,-1), new Vector2(-0.9f,-1), new Vector2(-1,-0.85f), new Vector2(-1,0.85f) },
            new[] { new Vector2(0,1), new Vector2(0.8f,0.3f), new Vector2(0.6f,-1), new Vector2(-0.6f,-1), new Vector2(-0.8f,0.3f) },
        };

        /// <summary>
        /// v and n are parallel lists, one normal per vertex. t holds triples of indices into this
        /// buffer's own v.
        /// </summary>
        class Buf
        {
            public readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            public readonly List<int> t = new List<int>();
        }

        /// <summary>
        /// Sums the cross products of consecutive edges around the centroid to get the polygon's
        /// normal, then turns it away from outsideRef. Every vertex is written fresh with that one
        /// normal, giving hard edges. The polygon is fanned from vertex 0; a pentagon becomes
        /// (0,1,2), (0,2,3) and (0,3,4), with the winding reversed when the normal was flipped.
        /// </summary>
        void FaceWorld(MP m, Vector3 outsideRef, Vector3[] pts)
        {
            if (pts.Length < 3) return;
            var c = Vector3.zero;
            for (int i = 0; i < pts.Length; i++) c += pts[i]; c /= pts.Length;
            var nrm = Vector3.zero;
            for (int i = 0; i < pts.Length; i++) nrm += Vector3.Cross(pts[i] - c, pts[(i + 1) % pts.Length] - c);
            // Zero area or collinear points give no usable normal, so nothing is written.
            if (nrm.sqrMagnitude < 1e-12f) return;
            nrm.Normalize();
            bool flip = Vector3.Dot(nrm, c - outsideRef) < 0f; if (flip) nrm = -nrm;
            var buf = bufs[(int)m];
            int vi = buf.v.Count, n = pts.Length;
            for (int i = 0; i < n; i++)
            { buf.v.Add(pts[i]); buf.n.Add(nrm); }
            for (int i = 1; i < n - 1; i++)
            { buf.t.Add(vi); buf.t.Add(vi + (flip ? i + 1 : i)); buf.t.Add(vi + (flip ? i : i + 1)); }
        }
    }
}
