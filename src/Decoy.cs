/*
 * Spawns cyan copies of a player's beast that enemies can target. Make builds the model under a
 * new object, adds a sphere collider and this component, registers it in All and plays a ring
 * effect. Each frame, Update destroys the decoy with a spark once it expires or its owner is gone
 * or dead, and OnDestroy then drops it from All. Attacker decoys chase the owner's nearest enemy
 * within 24 units, or hover at a random point around the owner, and bite every 0.6 seconds when
 * close. Damage only makes sparks, so only time or the owner can end a decoy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Un cebo: entidad que distrae a los enemigos. Puede ser clon del lobo o un "lobo holográfico" que muerde a los enemigos cercanos hasta desvanecerse.</summary>
    public class Decoy : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Registry of live decoys, filled in Make and emptied in OnDestroy; ResetStatics clears it
        /// at subsystem registration so entries do not carry over when statics persist between play
        /// sessions.
        /// </summary>
        public static readonly List<Decoy> All = new();
        public BeastController owner;
        /// <summary>
        /// Absolute Time.time of expiry, set in Make as the spawn time plus the requested seconds.
        /// </summary>
        public float until;
        public float damage;
        public bool attacker;
        Vector3 followOffset;
        public float height = 3f;
        float biteT;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => All.Clear();

        public Team Team => Team.Player;
        public bool IsAlive => Time.time < until && owner != null && owner.IsAlive;
        Transform IDamageable.transform => base.transform;
        public float AimHeight => height * 0.55f;

        public void TakeDamage(float amount, Vector3 point, object source) => Effects.Spark(point, new Color(0.4f, 0.9f, 1f), 1f, 0.15f);

        public static Decoy Make(BeastController owner, Vector3 pos, Quaternion rot, float seconds, bool attacker, float damage, float scale = 1f)
        {
            var go = new GameObject(attacker ? "LoboHolografico" : "Copia");
            go.transform.SetPositionAndRotation(pos, rot);
            BeastBuilder.nextPaint = new Color(0.35f, 0.85f, 1f);
            BeastBuilder.Build(owner.species, Catalog.GetArmor("std"), Catalog.GetPart("w_pulse_1"), false, false, owner.data != null && owner.data.evolved, go.transform, owner.Size * scale);
            var col = go.AddComponent<SphereCollider>();
            // The radius never drops below 1, so an owner with Radius 0.6 at scale 1 still gets
            // radius 1; the center is raised to half the scaled height.
            col.radius = Mathf.Max(1f, owner.Radius * scale);
            col.center = Vector3.up * (owner.Height * scale * 0.5f);
            var d = go.AddComponent<Decoy>();
            d.owner = owner; d.until = Time.time + seconds; d.attacker = attacker; d.damage = damage;
            d.height = owner.Height * scale;
            // Random flat direction at distance owner.Radius * 3 + 4, so a radius of 2 puts the
            // idle hover point 10 units from the owner.
            d.followOffset = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)).normalized * (owner.Radius * 3f + 4f);
            All.Add(d);
            Effects.Ring(pos + Vector3.up, 4f * owner.Size * scale, new Color(0.4f, 0.9f, 1f), 16);
            return d;
        }

        void Update()
        {
            if (!IsAlive)
            {
                Effects.Spark(transform.position + Vector3.up * height * 0.5f, new Color(0.4f, 0.9f, 1f), 2f, 0.25f);
                Destroy(gameObject); return;
            }
            if (!attacker) return;
            var target = owner.NearestEnemy(transform.position, 24f);
            // With a target, the goal sits on the line from the target toward the decoy,
            // target.Radius + 2 short of its center; with none, it is the owner's position plus
            // followOffset.
            var goal = target != null ? target.transform.position - (target.transform.position - transform.position).normalized * (target.Radius + 2f)
                                      : owner.transform.position + followOffset;
            Vector3 next = Vector3.MoveTowards(transform.position, goal, 26f * Time.deltaTime);
            if (GameManager.Instance != null)
                next.y = Mathf.Max(next.y - 9f * Time.deltaTime, owner.transform.position.y);
            transform.position = next;
            Vector3 to = goal - transform.position; to.y = 0f;
            // Only the flattened direction is used, and the sqrMagnitude check skips LookRotation
            // when the decoy already sits on its goal.
            if (to.sqrMagnitude > 0.1f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to), 8f * Time.deltaTime);
            // The timer keeps counting down with no target in reach, so the first bite lands as
            // soon as a target enters range.
            biteT -= Time.deltaTime;
            // Bite range is target.Radius + 5, wider than the Radius + 2 stop distance, so a decoy
            // that reaches its goal is always in range.
            if (target != null && biteT <= 0f && (target.transform.position - transform.position).magnitude < target.Radius + 5f)
            {
                biteT = 0.6f;
                target.TakeDamage(damage, target.transform.position + Vector3.up * target.Height * 0.5f, owner);
                Effects.Spark(target.transform.position + Vector3.up * target.Height * 0.5f, new Color(0.4f, 0.9f, 1f), 1.6f, 0.2f);
            }
        }
        void OnDestroy() => All.Remove(this);
    }
}
