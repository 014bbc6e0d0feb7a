// Stand-in for Unity's runtime (headless): Physics (the scene of colliders, its queries and the
// Rigidbody step), RaycastHit and QueryTriggerInteraction.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    /// <summary>
    /// Only point, normal, distance and collider are carried here, while Unity's RaycastHit also
    /// exposes members such as transform, rigidbody, triangleIndex and textureCoord, which this
    /// stub does not have.
    /// </summary>
    public struct RaycastHit
    {
        Vector3 m_Point, m_Normal;
        float m_Distance;
        Collider m_Collider;

        internal RaycastHit(Vector3 point, Vector3 normal, float distance, Collider collider)
        {
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
            m_Collider = collider;
        }

        public Vector3 point { get { return m_Point; } }
        public Vector3 normal { get { return m_Normal; } }
        public float distance { get { return m_Distance; } }
        public Collider collider { get { return m_Collider; } }
    }

    /// <summary>
    /// Queries against the enabled colliders of active objects, with their shapes as of the last
    /// sync (each step, or when added, enabled or edited). Results come in no set order.
    /// </summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        const int AllLayers = -1;

        static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly List<Collider> s_Pending = new List<Collider>();
        static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        static readonly HashSet<long> s_IgnoredPairs = new HashSet<long>();
        static readonly uint[] s_IgnoredLayers = new uint[32];
        static readonly List<RaycastHit> s_Hits = new List<RaycastHit>();
        static readonly List<Collider> s_Found = new List<Collider>();
        static int s_NextKey;

        /// <summary>Whether mesh and terrain triangles are hit from behind (default false).</summary>
        public static bool queriesHitBackfaces { get; set; }

        /// <summary>
        /// This is fixed at Unity's default gravity. In Unity, Physics.gravity is a public property
        /// that can be set; this stub has no public way to change it.
        /// </summary>
        internal static readonly Vector3 Internal_Gravity = new Vector3(0f, -9.81f, 0f);

        // ---- Raycasts and sweeps ------------------------------------------------------------

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = default(RaycastHit);
            bool any = false;
            for (int i = 0; i < s_Hits.Count; i++)
            {
                if (!any || s_Hits[i].distance < hitInfo.distance) hitInfo = s_Hits[i];
                any = true;
            }
            s_Hits.Clear();
            return any;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            RaycastHit[] all = s_Hits.ToArray();
            s_Hits.Clear();
            return all;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>
        /// Every collider the sphere touches on its way. Colliders it overlaps at the start come with
        /// distance 0, point zero and the normal against the direction, as in Unity.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Cast(origin, direction, Math.Max(radius, 0f), maxDistance, layerMask, queryTriggerInteraction);
            RaycastHit[] all = s_Hits.ToArray();
            s_Hits.Clear();
            return all;
        }

        // One hit per collider into s_Hits.
        static void Cast(Vector3 origin, Vector3 direction, float r, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            s_Hits.Clear();
            float len = direction.magnitude;
            if (len < 1e-12f || !(maxDistance >= 0f)) return;
            Vector3 d = direction / len;
            Internal_Flush();
            PhysicsGrid.GatherRay(origin, d, maxDistance, r);
            List<Collider> found = PhysicsGrid.Candidates;
            for (int i = 0; i < found.Count; i++)
            {
                Collider c = found[i];
                if (!Accept(c, layerMask, q)) continue;
                if (r > 0f)
                {
                    if (!c.Internal_Sweep(origin, r, d, maxDistance, out float t, out Vector3 n)) continue;
                    if (t == 0f) s_Hits.Add(new RaycastHit(Vector3.zero, -d, 0f, c));
                    else s_Hits.Add(new RaycastHit(origin + d * t - n * r, n, t, c));
                }
                else
                {
                    if (!c.Internal_Ray(origin, d, maxDistance, out float t, out Vector3 n)) continue;
                    s_Hits.Add(new RaycastHit(origin + d * t, n, t, c));
                }
            }
            found.Clear();
        }

        // ---- Overlaps -------------------------------------------------------------------------

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Overlap(position, position, radius, layerMask, queryTriggerInteraction, false);
            Collider[] all = s_Found.ToArray();
            s_Found.Clear();
            return all;
        }

        /// <summary>Fills results with up to results.Length colliders and returns how many.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) throw new ArgumentNullException(nameof(results));
            Overlap(position, position, radius, layerMask, queryTriggerInteraction, false);
            int n = Math.Min(s_Found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = s_Found[i];
            s_Found.Clear();
            return n;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Overlap(point0, point1, radius, layerMask, queryTriggerInteraction, true);
            Collider[] all = s_Found.ToArray();
            s_Found.Clear();
            return all;
        }

        static void Overlap(Vector3 a, Vector3 b, float r, int layerMask, QueryTriggerInteraction q, bool capsule)
        {
            s_Found.Clear();
            Internal_Flush();
            Vector3 e = new Vector3(r, r, r);
            PhysicsGrid.GatherBox(Vector3.Min(a, b) - e, Vector3.Max(a, b) + e, false, s_Colliders);
            List<Collider> near = PhysicsGrid.Candidates;
            for (int i = 0; i < near.Count; i++)
            {
                Collider c = near[i];
                if (!Accept(c, layerMask, q)) continue;
                if (capsule ? c.Internal_OverlapCapsule(a, b, r) : c.Internal_OverlapSphere(a, r)) s_Found.Add(c);
            }
            near.Clear();
        }

        static bool Accept(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.Internal_Live) return false;
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            // UseGlobal follows Unity's queriesHitTriggers, true by default: triggers are hit.
            return !c.isTrigger || q != QueryTriggerInteraction.Ignore;
        }

        // ---- Collision filters (they act on CharacterController.Move, not on queries) ---------

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            long key = PairKey(collider1, collider2);
            if (ignore) s_IgnoredPairs.Add(key);
            else s_IgnoredPairs.Remove(key);
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if ((uint)layer1 >= 32u || (uint)layer2 >= 32u) throw new ArgumentException("layer numbers must be between 0 and 31");
            if (ignore)
            {
                s_IgnoredLayers[layer1] |= 1u << layer2;
                s_IgnoredLayers[layer2] |= 1u << layer1;
            }
            else
            {
                s_IgnoredLayers[layer1] &= ~(1u << layer2);
                s_IgnoredLayers[layer2] &= ~(1u << layer1);
            }
        }

        static long PairKey(Collider a, Collider b)
        {
            if (a.Internal_Key == 0) a.Internal_Key = ++s_NextKey;
            if (b.Internal_Key == 0) b.Internal_Key = ++s_NextKey;
            long x = Math.Min(a.Internal_Key, b.Internal_Key), y = Math.Max(a.Internal_Key, b.Internal_Key);
            return (x << 32) | y;
        }

        /// <summary>Whether the two colliders may collide (pair and layer filters).</summary>
        internal static bool Internal_Collides(Collider a, Collider b)
        {
            if ((s_IgnoredLayers[a.gameObject.layer & 31] & (1u << (b.gameObject.layer & 31))) != 0) return false;
            if (a.Internal_Key == 0 || b.Internal_Key == 0) return true;
            return !s_IgnoredPairs.Contains(PairKey(a, b));
        }

        /// <summary>Live, solid colliders (other than self) whose boxes touch [min, max] (terrains:
        /// whose ground plan does) and that may collide with self.</summary>
        internal static void Internal_Solids(Collider self, Vector3 min, Vector3 max, List<Collider> into)
        {
            Internal_Flush();
            PhysicsGrid.GatherBox(min, max, true, s_Colliders);
            List<Collider> near = PhysicsGrid.Candidates;
            for (int i = 0; i < near.Count; i++)
            {
                Collider c = near[i];
                if ((object)c == self || c.isTrigger || !c.Internal_Live) continue;
                if (Internal_Collides(self, c)) into.Add(c);
            }
            near.Clear();
        }

        // ---- Scene ----------------------------------------------------------------------------

        internal static void Internal_Add(Collider c)
        {
            if (c.Internal_Slot >= 0) return;
            c.Internal_Slot = s_Colliders.Count;
            s_Colliders.Add(c);
            c.Internal_Pending = false;
            Internal_Touch(c);
        }

        internal static void Internal_Remove(Collider c)
        {
            int slot = c.Internal_Slot;
            if (slot < 0 || slot >= s_Colliders.Count || (object)s_Colliders[slot] != c) return;
            int last = s_Colliders.Count - 1;
            Collider moved = s_Colliders[last];
            s_Colliders[slot] = moved;
            moved.Internal_Slot = slot;
            s_Colliders.RemoveAt(last);
            c.Internal_Slot = -1;
            PhysicsGrid.Unfile(c);
        }

        /// <summary>Marks a collider to be synced before the next query.</summary>
        internal static void Internal_Touch(Collider c)
        {
            if (c.Internal_Pending || c.Internal_Slot < 0) return;
            c.Internal_Pending = true;
            s_Pending.Add(c);
        }

        internal static void Internal_Flush()
        {
            if (s_Pending.Count == 0) return;
            for (int i = 0; i < s_Pending.Count; i++)
            {
                Collider c = s_Pending[i];
                c.Internal_Pending = false;
                if (c.Internal_Slot >= 0 && !c.Internal_Destroyed && (object)c.gameObject != null) c.Internal_Sync();
            }
            s_Pending.Clear();
        }

        internal static void Internal_AddBody(Rigidbody body)
        {
            if (!s_Bodies.Contains(body)) s_Bodies.Add(body);
        }

        internal static void Internal_RemoveBody(Rigidbody body)
        {
            s_Bodies.Remove(body);
        }

        /// <summary>Forgets every collider, body and filter, and restores the defaults.</summary>
        internal static void Internal_Reset()
        {
            s_Colliders.Clear();
            s_Pending.Clear();
            s_Bodies.Clear();
            s_IgnoredPairs.Clear();
            Array.Clear(s_IgnoredLayers, 0, s_IgnoredLayers.Length);
            s_Hits.Clear();
            s_Found.Clear();
            PhysicsGrid.Reset();
            queriesHitBackfaces = false;
        }

        /// <summary>
        /// One physics step: bodies take their velocity (and gravity) into their transforms, then
        /// every collider whose transform changed reads it again.
        /// </summary>
        internal static void Internal_Step(float dt)
        {
            for (int i = 0; i < s_Bodies.Count; i++) s_Bodies[i].Internal_Integrate(dt);
            s_Pending.Clear();
            for (int i = 0; i < s_Colliders.Count; i++)
            {
                Collider c = s_Colliders[i];
                bool touched = c.Internal_Pending;
                c.Internal_Pending = false;
                if (c.Internal_Destroyed || (object)c.gameObject == null) continue;
                // A terrain's data may change under it, so it is always read again.
                if (touched || c is TerrainCollider || c.Internal_Moved) c.Internal_Sync();
            }
        }
    }
}
