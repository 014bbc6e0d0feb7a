/*
 * Contract for anything that can be hit: its team, liveness, aim height, transform and damage
 * handling.
 */
using UnityEngine;

namespace MecaBestias
{
    public interface IDamageable
    {
        Team Team { get; }
        bool IsAlive { get; }
        void TakeDamage(float amount, Vector3 point, object source);
        float AimHeight { get; }
        Transform transform { get; }
    }
}
