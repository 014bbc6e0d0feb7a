// Stand-in for Unity's runtime (headless): Rigidbody (velocity and gravity integrated into the
// transform each physics step; no contacts, no rotation) and ForceMode.
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1
    }

    public class Rigidbody : Component
    {
        float m_Mass = 1f;
        Vector3 m_Velocity;
        // Acceleration from forces, applied over the next step.
        Vector3 m_Pending;

        public float mass
        {
            get { return m_Mass; }
            set { m_Mass = Math.Max(value, 1e-7f); }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // A force acts over the next step; an impulse changes the velocity at once.
            if (mode == ForceMode.Impulse) m_Velocity += force / m_Mass;
            else m_Pending += force / m_Mass;
        }

        /// <summary>
        /// A push away from the explosion, falling off linearly to nothing at explosionRadius (no
        /// push beyond it). upwardsModifier lowers the explosion point for the direction only, so
        /// bodies are thrown upwards.
        /// </summary>
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius,
            float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 p = transform.position;
            float dist = (p - explosionPosition).magnitude;
            if (explosionRadius > 0f && dist > explosionRadius) return;
            Vector3 dir = p - (explosionPosition - Vector3.up * upwardsModifier);
            dir = dir.sqrMagnitude > 1e-12f ? dir.normalized : Vector3.up;
            float falloff = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            AddForce(dir * (explosionForce * falloff), mode);
        }

        internal override void Internal_OnAdded()
        {
            Physics.Internal_AddBody(this);
        }

        internal override void Internal_OnRemoved()
        {
            Physics.Internal_RemoveBody(this);
        }

        internal override void Internal_OnCloned(Component source)
        {
            m_Velocity = Vector3.zero;
            m_Pending = Vector3.zero;
        }

        // Semi-implicit Euler, as the physics engine steps.
        internal void Internal_Integrate(float dt)
        {
            if (Internal_Destroyed || (object)gameObject == null || !gameObject.activeInHierarchy) return;
            // Bodies use gravity, Unity's default.
            Vector3 accel = m_Pending + Physics.Internal_Gravity;
            m_Pending = Vector3.zero;
            m_Velocity += accel * dt;
            if (m_Velocity.sqrMagnitude > 0f) transform.position += m_Velocity * dt;
        }
    }
}
