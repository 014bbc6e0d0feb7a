// Stand-in for Unity's runtime (headless): CharacterController (an upright capsule that Move drives
// through the colliders and over the terrain) and CollisionFlags.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    /// <summary>
    /// Move works as the character controller of the physics engine does: out of the other
    /// controllers the capsule overlaps first, then in three passes: up (by
    /// the motion's rise plus stepOffset when walking on ground), sideways (sliding along what it
    /// meets; slopes steeper than slopeLimit are walls), and down (by the motion's fall plus the step
    /// taken). The capsule is swept as a column of spheres against solid colliders and stays
    /// skinWidth away from them; terrain holds it up at its height and turns it back on steep slopes.
    /// </summary>
    public class CharacterController : Collider
    {
        Vector3 m_Center;
        float m_Height = 2f, m_Radius = 0.5f;
        float m_SkinWidth = 0.08f, m_SlopeLimit = 45f, m_StepOffset = 0.3f, m_MinMoveDistance = 0.001f;
        bool m_Grounded;
        Vector3 m_Velocity;
        // World capsule: lower end m_A, upper end m_B, radius.
        Vector3 m_A, m_B;
        float m_WorldRadius;

        // State of the Move in progress.
        static readonly List<Collider> s_Solids = new List<Collider>();
        static readonly List<TerrainCollider> s_Terrains = new List<TerrainCollider>();
        Vector3 m_LowOff, m_HighOff;
        float m_CosLimit;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; Physics.Internal_Touch(this); }
        }

        public float height
        {
            get { return m_Height; }
            set { m_Height = value; Physics.Internal_Touch(this); }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = value; Physics.Internal_Touch(this); }
        }

        public float skinWidth
        {
            get { return m_SkinWidth; }
            set { m_SkinWidth = value; }
        }

        public float slopeLimit
        {
            get { return m_SlopeLimit; }
            set { m_SlopeLimit = value; }
        }

        public float stepOffset
        {
            get { return m_StepOffset; }
            set { m_StepOffset = value; }
        }

        public float minMoveDistance
        {
            get { return m_MinMoveDistance; }
            set { m_MinMoveDistance = value; }
        }

        /// <summary>Whether the last Move ended touching ground below.</summary>
        public bool isGrounded
        {
            get { return m_Grounded; }
        }

        /// <summary>How far the last Move took the controller, per second of Time.deltaTime.</summary>
        public Vector3 velocity
        {
            get { return m_Velocity; }
        }

        internal override void Internal_Shape()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 c = t.TransformPoint(m_Center);
            // The capsule stays upright: the radius scales with X/Z, the height with Y.
            m_WorldRadius = Math.Abs(m_Radius) * MaxAbs(s.x, s.z);
            float half = Math.Max(Math.Abs(m_Height * s.y) * 0.5f - m_WorldRadius, 0f);
            m_A = c - new Vector3(0f, half, 0f);
            m_B = c + new Vector3(0f, half, 0f);
            Vector3 e = new Vector3(m_WorldRadius, m_WorldRadius, m_WorldRadius);
            Internal_SetBounds(m_A - e, m_B + e);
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

        /// <summary>Moves by motion as far as the world lets it; says where it collided.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Internal_Live) return CollisionFlags.None;
            Transform tr = transform;
            Internal_Sync();
            Vector3 start = tr.position;
            // A move shorter than minMoveDistance does not happen at all.
            if (motion.sqrMagnitude < m_MinMoveDistance * m_MinMoveDistance)
            {
                m_Velocity = Vector3.zero;
                m_Grounded = false;
                return CollisionFlags.None;
            }
            m_LowOff = m_A - start;
            m_HighOff = m_B - start;
            m_CosLimit = (float)Math.Cos(m_SlopeLimit * (Math.PI / 180.0));

            // Everything the move could reach; terrains by their ground plan only.
            float r = m_WorldRadius, pad = r + Math.Max(m_SkinWidth, 0f) + Math.Max(m_StepOffset, 0f) + 0.05f;
            Vector3 grow = new Vector3(pad, pad, pad);
            Vector3 lo = Vector3.Min(m_A, m_A + motion) - grow, hi = Vector3.Max(m_B, m_B + motion) + grow;
            s_Solids.Clear();
            s_Terrains.Clear();
            Physics.Internal_Solids(this, lo, hi, s_Solids);
            for (int i = s_Solids.Count - 1; i >= 0; i--)
            {
                if (s_Solids[i] is TerrainCollider tc)
                {
                    s_Terrains.Add(tc);
                    s_Solids.RemoveAt(i);
                }
            }

            bool walking = new Vector3(motion.x, 0f, motion.z).sqrMagnitude > 1e-12f;
            float step = walking && m_Grounded ? Math.Max(m_StepOffset, 0f) : 0f;
            // Overlap recovery: first out of the controllers it overlaps, as Unity's does.
            Vector3 from = Recover(start, motion);
            CollisionFlags flags;
            Vector3 pos = Passes(from, motion, step, out flags, out bool steepLanding);
            // A step that ends on a slope too steep to stand on is not taken.
            if (step > 0f && steepLanding && pos.y > from.y + 1e-4f) pos = Passes(from, motion, 0f, out flags, out _);

            tr.position = pos;
            Internal_Sync();
            float dt = Time.deltaTime;
            m_Velocity = dt > 0f ? (pos - start) / dt : Vector3.zero;
            m_Grounded = (flags & CollisionFlags.Below) != 0;
            s_Solids.Clear();
            s_Terrains.Clear();
            return flags;
        }

        Vector3 Passes(Vector3 start, Vector3 motion, float step, out CollisionFlags flags, out bool steepLanding)
        {
            flags = CollisionFlags.None;
            steepLanding = false;
            Vector3 pos = start, normal;
            float up = Math.Max(motion.y, 0f), down = Math.Min(motion.y, 0f);
            if (up + step > 0f) pos = Slide(pos, new Vector3(0f, up + step, 0f), CollisionFlags.Above, ref flags, out _);
            float stepped = Math.Clamp(pos.y - start.y - up, 0f, step);
            Vector3 side = new Vector3(motion.x, 0f, motion.z);
            if (side.sqrMagnitude > 1e-12f)
            {
                Vector3 before = pos;
                pos = Slide(pos, side, CollisionFlags.Sides, ref flags, out _);
                pos = TerrainSide(before, pos, ref flags);
            }
            float drop = down - stepped;
            if (drop < 0f)
            {
                CollisionFlags was = flags;
                pos = Slide(pos, new Vector3(0f, drop, 0f), CollisionFlags.Below, ref flags, out normal);
                if ((flags & ~was & CollisionFlags.Below) != 0 && normal.y < m_CosLimit) steepLanding = SteepBelow(pos);
            }
            TerrainFloor(ref pos, ref flags, drop < 0f);
            return pos;
        }

        // Out of each other controller the capsule overlaps, sideways (both stand upright): away
        // from the other's axis (the way it moves, else forward, when the two axes meet), by as
        // much as parts them by skinWidth, and only as far as the other solids let it slide.
        Vector3 Recover(Vector3 pos, Vector3 motion)
        {
            Vector3 way = new Vector3(motion.x, 0f, motion.z);
            if (way.sqrMagnitude < 1e-12f) way = new Vector3(transform.forward.x, 0f, transform.forward.z);
            way = way.sqrMagnitude < 1e-12f ? Vector3.forward : way.normalized;
            CollisionFlags none = CollisionFlags.None;
            for (int i = 0; i < s_Solids.Count; i++)
            {
                if (!(s_Solids[i] is CharacterController o)) continue;
                Vector3 a = pos + m_LowOff, b = pos + m_HighOff;
                float gap = Math.Max(0f, Math.Max(a.y - o.m_B.y, o.m_A.y - b.y)), reach = m_WorldRadius + o.m_WorldRadius;
                Vector3 d = new Vector3(a.x - o.m_A.x, 0f, a.z - o.m_A.z);
                if (gap * gap + d.sqrMagnitude >= reach * reach) continue;
                reach += Math.Max(m_SkinWidth, 0f);
                float apart = (float)Math.Sqrt(reach * reach - gap * gap) - d.magnitude;
                // The other is no wall to its own way out.
                s_Solids.RemoveAt(i);
                Vector3 before = pos;
                pos = Slide(pos, (d.sqrMagnitude > 1e-8f ? d.normalized : way) * apart, CollisionFlags.Sides, ref none, out _);
                pos = TerrainSide(before, pos, ref none);
                s_Solids.Insert(i, o);
            }
            return pos;
        }

        // Moves along `move` up to the first contact; the side pass then slides along it (a slope
        // too steep counts as an upright wall), the up and down passes stop there.
        Vector3 Slide(Vector3 pos, Vector3 move, CollisionFlags pass, ref CollisionFlags flags, out Vector3 lastNormal)
        {
            lastNormal = Vector3.up;
            float skin = Math.Max(m_SkinWidth, 0f);
            for (int it = 0; it < 4; it++)
            {
                float len = move.magnitude;
                if (len < 1e-6f) break;
                Vector3 dir = move / len;
                if (!Sweep(pos, dir, len + skin, out float t, out Vector3 n))
                {
                    pos += move;
                    break;
                }
                float advance = Math.Min(len, Math.Max(0f, t - skin));
                pos += dir * advance;
                flags |= pass;
                lastNormal = n;
                if (pass != CollisionFlags.Sides) break;
                move = dir * (len - advance);
                if (n.y < m_CosLimit)
                {
                    n.y = 0f;
                    if (n.sqrMagnitude < 1e-8f) break;
                    n = n.normalized;
                }
                float into = Vector3.Dot(move, n);
                if (into < 0f) move -= n * into;
            }
            return pos;
        }

        // The capsule as a column of spheres at most a radius apart, swept against the solids.
        // Solids it already overlaps only stop it when it moves further into them.
        bool Sweep(Vector3 pos, Vector3 dir, float dist, out float best, out Vector3 bestN)
        {
            best = float.PositiveInfinity;
            bestN = Vector3.zero;
            float r = m_WorldRadius;
            Vector3 a = pos + m_LowOff, b = pos + m_HighOff;
            int count = Math.Min((int)Math.Ceiling((b - a).magnitude / Math.Max(r, 1e-3f)), 12) + 1;
            for (int i = 0; i < s_Solids.Count; i++)
            {
                Collider c = s_Solids[i];
                for (int k = 0; k < count; k++)
                {
                    Vector3 at = count == 1 ? a : Vector3.Lerp(a, b, k / (count - 1f));
                    if (!c.Internal_Sweep(at, r, dir, dist, out float t, out Vector3 n)) continue;
                    if (t == 0f && Vector3.Dot(n, dir) >= 0f) continue;
                    if (t < best)
                    {
                        best = t;
                        bestN = n;
                    }
                }
            }
            return best <= dist;
        }

        // Landed on a slanted contact: steep ground is what lies straight under the lowest sphere
        // (resting on the edge of a step is standing, not climbing).
        bool SteepBelow(Vector3 pos)
        {
            Vector3 c = pos + m_LowOff;
            float reach = m_WorldRadius * 2f + Math.Max(m_SkinWidth, 0f);
            float best = float.PositiveInfinity;
            Vector3 ground = Vector3.up;
            for (int i = 0; i < s_Solids.Count; i++)
            {
                if (s_Solids[i].Internal_Ray(c, Vector3.down, reach, out float t, out Vector3 n) && t < best)
                {
                    best = t;
                    ground = n;
                }
            }
            return ground.y < m_CosLimit;
        }

        // Highest terrain ground under (x, z).
        bool Ground(float x, float z, out float y, out Vector3 normal)
        {
            y = float.NegativeInfinity;
            normal = Vector3.up;
            bool any = false;
            for (int i = 0; i < s_Terrains.Count; i++)
            {
                if (s_Terrains[i].Internal_Ground(x, z, out float g, out Vector3 n) && g > y)
                {
                    y = g;
                    normal = n;
                    any = true;
                }
            }
            return any;
        }

        float Foot(Vector3 pos)
        {
            return pos.y + m_LowOff.y - m_WorldRadius;
        }

        // Walking into terrain: a walkable slope lifts the capsule onto it; a steeper one lets it
        // move only along the slope's contour, if that keeps it out of the ground.
        Vector3 TerrainSide(Vector3 before, Vector3 after, ref CollisionFlags flags)
        {
            if (s_Terrains.Count == 0 || !Ground(after.x, after.z, out float g, out Vector3 n) || Foot(after) >= g) return after;
            if (n.y >= m_CosLimit) return after + new Vector3(0f, g - Foot(after), 0f);
            flags |= CollisionFlags.Sides;
            Vector3 wall = new Vector3(n.x, 0f, n.z).normalized, delta = after - before;
            delta.y = 0f;
            float into = Vector3.Dot(delta, wall);
            if (into < 0f) delta -= wall * into;
            Vector3 along = new Vector3(before.x + delta.x, after.y, before.z + delta.z);
            if (!Ground(along.x, along.z, out float g2, out _) || Foot(along) >= g2) return along;
            if (g2 - Foot(along) <= Math.Max(m_SkinWidth, 0.01f)) return along + new Vector3(0f, g2 - Foot(along), 0f);
            return before;
        }

        // Never below the terrain's surface; ground reached on the way down counts as below.
        void TerrainFloor(ref Vector3 pos, ref CollisionFlags flags, bool falling)
        {
            if (s_Terrains.Count == 0 || !Ground(pos.x, pos.z, out float g, out _)) return;
            float foot = Foot(pos);
            if (foot < g)
            {
                pos.y += g - foot;
                flags |= CollisionFlags.Below;
            }
            else if (falling && foot - g < 1e-3f) flags |= CollisionFlags.Below;
        }
    }
}
