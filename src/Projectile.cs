/*
 * Fire creates a glowing primitive shaped for the weapon type, attaches a Projectile and fills in
 * its state from the weapon definition. Each frame, Update ages the shot, steers missiles toward
 * their target and raycasts the distance moved, calling Hit on the first surface or live enemy in
 * the way. Hit either deals area damage or typed direct damage. When Recipes.Of(source) returns 2,
 * it can launch one bounce shot at half damage toward the nearest other enemy. Bounce finds that
 * new shot through the static lastFired, which Fire sets.
 */
using UnityEngine;

namespace MecaBestias
{
    // Proyectil genérico (láser, misil, riel y resto). Avanza por raycast,
    // con vida limitada, ligado a equipo y fuente.
    public class Projectile : MonoBehaviour
    {
        Vector3 vel;
        float damage, life;
        float splash;
        float speed, homingTurn;     // misiles teledirigidos moldean su curso
        Team team;
        object source;
        Transform homing;
        float homingHeight;          // altura del blanco, fijada al spawnear
        Color color;
        DamageType dtype;
        PartDef weaponDef;           // para el rebote
        public bool bounced;         //「Rebote」: ya rebotó, no rebota de nuevo
        /// <summary>
        /// Overwritten by every Fire call. Bounce reads it right after its own Fire call to mark
        /// the child shot.
        /// </summary>
        static Projectile lastFired; // para marcar los rebotes

        public static void Fire(Vector3 pos, Vector3 dir, PartDef w, float damage,
            Team team, object source, Transform homing, float scale = 1f)
        {
            // Enemy shots get one fixed orange-red color whatever the weapon.
            Color c = team == Team.Player ? CombatUtil.WeaponColor(w.weaponType) : new Color(1f, 0.3f, 0.15f);
            Material m = Mats.Glow(c, 4f);
            GameObject shot;
            switch (w.weaponType)
            {
                case WeaponType.Laser:
                    shot = Shapes.Make(PrimitiveType.Capsule, null, pos, new Vector3(0.12f, 0.12f, 2.2f) * scale, m);
                    break;
                case WeaponType.Missile:
                    shot = Shapes.Make(PrimitiveType.Capsule, null, pos, new Vector3(0.28f, 0.28f, 0.9f) * scale, m);
                    break;
                case WeaponType.Rail:
                    shot = Shapes.Make(PrimitiveType.Capsule, null, pos, new Vector3(0.22f, 0.22f, 4f) * scale, m);
                    break;
                default:
                    shot = Shapes.Make(PrimitiveType.Sphere, null, pos, Vector3.one * 0.5f * scale, m);
                    break;
            }
            shot.name = "Proyectil";
            shot.transform.rotation = Quaternion.LookRotation(dir);
            Projectile p = shot.AddComponent<Projectile>();
            lastFired = p;
            p.speed = w.projSpeed;
            // dir is normalized, so only its direction matters. Speed comes from the weapon.
            p.vel = dir.normalized * w.projSpeed;
            p.damage = damage;
            // Lifetime is range divided by speed, times 1.4, with speed floored at 1 and the
            // result at 0.3 s. For range 60 and speed 40 that gives 2.1 s. For range 5 and speed
            // 100 it gives 0.07, raised to 0.3.
            p.life = Mathf.Max(0.3f, w.range / Mathf.Max(1f, w.projSpeed) * 1.4f);
            p.splash = w.splash;
            p.team = team;
            p.source = source;
            p.color = c;
            p.dtype = Catalog.DamageOf(w.weaponType);
            p.homing = homing;
            p.weaponDef = w;
            // Only missiles steer: up to 110 degrees per second.
            p.homingTurn = w.weaponType == WeaponType.Missile ? 110f : 0f;
            // Without a target, homingHeight stays 0. A target without IDamageable is aimed at 1
            // above its origin.
            if (homing != null)
            {
                IDamageable d = homing.GetComponent<IDamageable>();
                p.homingHeight = d != null ? d.AimHeight : 1f;
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            life -= dt;
            if (life <= 0f)
            {
                // A splash shot that runs out of time still explodes where it is.
                if (splash > 0f) Explode(transform.position);
                Destroy(gameObject);
                return;
            }
            if (homing != null && homingTurn > 0f)
            {
                Vector3 want = (homing.position + Vector3.up * homingHeight - transform.position).normalized;
                // Turns vel by at most homingTurn × dt radians and keeps its length. At dt 0.02
                // that is 2.2 degrees per frame.
                vel = Vector3.RotateTowards(vel, want * speed, homingTurn * Mathf.Deg2Rad * dt, 0f);
            }
            Vector3 from = transform.position;
            Vector3 move = vel * dt;
            float dist = move.magnitude;
            if (dist > 0.0001f)
            {
                // RaycastAll ordenado por distancia: se detiene en la primera
                // superficie sin IDamageable o en el primer IDamageable vivo
                // del otro equipo.
                RaycastHit[] hits = Physics.RaycastAll(from, move / dist, dist, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore);
                if (hits.Length > 0)
                {
                    // RaycastAll returns hits in no set order, so they are sorted nearest first
                    // before choosing.
                    System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                    foreach (RaycastHit h in hits)
                    {
                        IDamageable dm = h.collider.GetComponentInParent<IDamageable>();
                        // Allies and dead damageables are passed through. Plain geometry and live
                        // enemies stop the shot.
                        if (dm == null || (dm.Team != team && dm.IsAlive))
                        {
                            Hit(h.point, dm);
                            return;
                        }
                    }
                }
            }
            // Only reached when nothing blocked the move this frame.
            transform.position = from + move;
            if (vel.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(vel);
        }

        void Hit(Vector3 point, IDamageable d)
        {
            // Splash shots deal only area damage here. They skip the direct hit, the hit notice
            // and the bounce.
            if (splash > 0f)
            {
                Explode(point);
            }
            else if (d != null)
            {
                // Multiplicador por tipo de daño frente al blanco.
                float typeMult = CombatUtil.TypeMultiplier(d, dtype);
                d.TakeDamage(damage * typeMult, point, source);
                NotifyHit(typeMult);
                if (team == Team.Player) Sfx.PlayAt(Sfx.Hit, point, 0.5f, 0.08f);
                // Bounce shots are marked bounced, so a chain never goes past one extra shot.
                if (!bounced && Recipes.Of(source) == 2) Bounce(point, d);
            }
            Effects.Spark(point, color, splash > 0f ? 1.2f : 0.7f);
            Destroy(gameObject);
        }

        // 「Rebote」: la bala vuelve hacia otro enemigo cercano.
        void Bounce(Vector3 point, IDamageable hit)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.Spawner == null || weaponDef == null) return;
            BeastController next = null;
            float best = 225f;  // 15 m al cuadrado
            foreach (BeastController b in gm.Spawner.All())
            {
                // Skips the beast just hit (compared by reference), dead beasts and beasts on the
                // shooter's team.
                if (b == null || !b.IsAlive || (object)b == (object)hit || b.team == team) continue;
                float d = (b.transform.position - point).sqrMagnitude;
                if (d < best) { best = d; next = b; }
            }
            if (next == null) return;
            Vector3 targetPos = next.transform.position + Vector3.up * next.AimHeight;
            // Starts 1.5 toward the new target so the child's first raycast does not hit the
            // surface just struck.
            Vector3 from = point + (targetPos - point).normalized * 1.5f;  // un toque fuera de la superficie
            // The child deals half damage, is drawn at 0.7 scale and does not home.
            Fire(from, targetPos - from, weaponDef, damage * 0.5f, team, source, null, 0.7f);
            if (lastFired != null) lastFired.bounced = true;
        }

        void Explode(Vector3 point)
        {
            CombatUtil.AreaDamage(point, splash, damage, team, source, null, true, dtype);
            Sfx.PlayAt(Sfx.Explosion, point, 0.35f, 0.25f);
            Effects.Spark(point, new Color(1f, 0.6f, 0.2f), splash * 1.1f, 0.35f);
        }

        void NotifyHit(float typeMult)
        {
            // Only player shots report hits to the GameManager, along with the type multiplier
            // used.
            if (team == Team.Player && GameManager.Instance != null)
                GameManager.Instance.NotifyPlayerHit(typeMult);
        }
    }
}
