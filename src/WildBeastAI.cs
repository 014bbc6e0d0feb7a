using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    internal static class VecExt
    {
        public static Vector3 Flat(this Vector3 v)
        {
            v.y = 0f;
            return v;
        }
    }

    [DefaultExecutionOrder(-40)]    // decide antes de que la bestia lea su input
    public class WildBeastAI : MonoBehaviour
    {
        BeastController beast;
        Vector3 home, wanderTarget;
        float wanderTimer, strafeTimer, burstTimer, stuckTimer;
        float strafeSign = 1f;
        bool aggro;

        // Parámetros por instancia: la Arena, el rival y el bandido los cambian.
        float aggroRange, attackRange, leash;

        // Zona: con jugador novato, la bestia de zona no sale de su radio
        // alrededor de zoneCenter.
        public bool zoneMob = false;
        public Vector3 zoneCenter;

        // Registro de todas las IA activas (para los recuentos).
        static readonly List<WildBeastAI> all = new List<WildBeastAI>();

        /// <summary>Radio alrededor del centro de zona del que no sale una jefa calmada.</summary>
        public const float AlphaCalmRadius = 40f;

        // Tick con escalera: la búsqueda de objetivo se trocea por slot cuando la
        // bestia está lejos de todo y tranquila. En cuanto hay aggro o la bestia
        // acaba de ser herida se decide cada frame.
        const float FarDist = 200f;     // "nadie a la vista"
        static int nextSlot;
        int slot;
        bool farIdle;

        /// <summary>
        /// The list only holds enabled AIs, so every counter skips disabled ones.
        /// </summary>
        private void OnEnable() { all.Add(this); }
        private void OnDisable() { all.Remove(this); }

        public bool arenaMode;     // pelea de Arena
        public bool rivalMode;     // alpha rival
        public bool nativeOfInstance;  // nativa de la instancia
        public bool raiderMode;    // oleada de bandidos

        // Bestia normal del mundo (no Arena, rival, bandido ni nativa).
        public bool WorldMob => !arenaMode && !rivalMode && !raiderMode && !nativeOfInstance;
        bool CalmZone(GameManager gm) => zoneMob && WorldMob && gm != null && gm.Novice;

        // Cuántas bestias de la zona están en aggro ahora mismo (el HUD lo aprovecha).
        public static int ZoneAggroCount()
        {
            int n = 0;
            foreach (var w in all)
                if (w.zoneMob && w.aggro && w.beast != null && w.beast.IsAlive) n++;
            return n;
        }

        // Bestias de zona vivas que están fuera de su radio de patrulla (más margen).
        public static int ZoneOutsideCount(float margin, out int total)
        {
            int n = 0; total = 0;
            foreach (var w in all)
            {
                if (!w.zoneMob || w.beast == null || !w.beast.IsAlive) continue;
                total++;
                Vector3 v = w.transform.position - w.zoneCenter; v.y = 0f;
                if (v.magnitude > HuntZones.Radius + margin) n++;
            }
            return n;
        }

        bool OtherAggro()
        {
            foreach (var w in all)
                if (w != this && w.aggro && w.WorldMob && w.beast != null && w.beast.IsAlive) return true;
            return false;
        }

        public bool IsAggro => aggro;

        /// <summary>Cuántas bestias del mundo están persiguiendo ahora mismo.</summary>
        public static int AggroCount()
        {
            int n = 0;
            foreach (var w in all)
                if (w.aggro && w.WorldMob && w.beast != null && w.beast.IsAlive) n++;
            return n;
        }

        public Vector3 Home => home;

        /// <summary>Alpha rival: rango de aggro grande y sin correa.</summary>
        public void MakeRival()
        {
            rivalMode = true;
            aggroRange = 150f;
            leash = 9999f;
        }

        public void SetHome(Vector3 p)
        {
            home = p;
            if (!aggro) wanderTarget = p;
        }

        /// <summary>Bandido de oleada: aggro corto y sin correa.</summary>
        public void MakeRaider()
        {
            raiderMode = true;
            aggroRange = 45f;
            leash = 9999f;
        }

        public void Init(Vector3 homePos, bool arena = false)
        {
            arenaMode = arena;
            beast = GetComponent<BeastController>();
            home = homePos;
            wanderTarget = homePos;
            // Rango de vista según élite y nivel; distancia de ataque según el arma.
            aggroRange = (beast.elite ? 70f : 35f) + beast.data.level * 1.2f;
            // A weapon with range 100 gives 60.
            attackRange = Mathf.Clamp(beast.stats.weapon.range * 0.6f, 25f, 80f);
            leash = beast.elite ? 90f : 160f;   // la élite no se aleja tanto de casa
            if (arenaMode)
            {
                // En la Arena se miran TODAS: no hay distancia máxima ni correa.
                aggroRange = 300f;
                leash = 9999f;
            }
            strafeSign = Random.value < 0.5f ? -1 : 1;
            slot = nextSlot++ & 3;
        }

        private void Update()
        {
            if (beast == null || !beast.IsAlive) return;
            if (beast.stunT > 0f) return;

            var gm = GameManager.Instance;
            var input = beast.input;
            input.fire = false;
            input.boost = false;
            float dt = Time.deltaTime;
            Vector3 pos = transform.position;

            Transform target = null;
            IDamageable tgt = null;
            float dist = 99999f;

            // A search is only skipped when farIdle is set with no aggro and no attacker, so the
            // aggro branch only runs on frames that searched.
            bool tick = !farIdle || aggro || beast.LastAttacker != null
                        || (Time.frameCount + slot & 3) == 0;
            if (tick)
            {
                // Objetivo: lo más cercano entre jugador, compañeros y señuelos no escondidos.
                if (gm != null)
                    gm.GetPlayerTarget(out target, out tgt);

                // Bestia escondida = invisible de verdad
                var tb = tgt as BeastController;
                if (tb != null && tb.Hidden) { target = null; tgt = null; }
                dist = target != null ? Vector3.Distance(pos, target.position) : 99999f;

                if (gm != null)
                    foreach (var c in gm.Companions)
                    {
                        if (c == null || !c.IsAlive || c.Hidden) continue;
                        float d = Vector3.Distance(pos, c.transform.position);
                        // A companion that last hit this beast wins within twice aggroRange even
                        // when something else is closer.
                        if (d < dist || beast.LastAttacker == (IDamageable)c && d < aggroRange * 2f)
                        { target = c.transform; tgt = c; dist = d; }
                    }

                foreach (var lure in Decoy.All)
                {
                    if (lure == null || !lure.IsAlive) continue;
                    float dd = Vector3.Distance(pos, lure.transform.position);
                    // Any decoy within 30 units takes the target, and a later decoy in the list
                    // overrides an earlier one.
                    if (dd < dist || dd < 30f) { target = lure.transform; tgt = lure; dist = dd; }
                }

                // Taunt: mientras dure, en su radio le pegan a él.
                var taunter = BeastController.Taunter;
                if (taunter != null && taunter.IsAlive && Time.time < BeastController.TauntUntil && !taunter.Hidden)
                {
                    float dT = Vector3.Distance(pos, taunter.transform.position);
                    // An active taunt within 50 units overrides every other target and forces
                    // aggro.
                    if (dT < 50f) { target = taunter.transform; tgt = taunter; dist = dT; aggro = true; }
                }

                bool inTown = !arenaMode && !nativeOfInstance && target != null && gm.IsInTown(target.position, 10f);
                // While the game is in an arena, beasts that are neither in arena mode nor native
                // act as if the target were in town, so they neither start nor keep aggro.
                if (!arenaMode && !nativeOfInstance && gm != null && gm.InArena) inTown = true;
                // Being hit widens the trigger range to 2.5x aggroRange and lifts both the novice
                // one-chaser limit and the calm-zone rule.
                bool provoked = beast.LastAttacker != null;

                // Sin provocar, una bestia del mundo no entra en aggro si el jugador es
                // novato y ya hay otra persiguiendo, ni si está en una zona calmada.
                if (!aggro && tgt != null && tgt.IsAlive && !inTown
                    && (dist < aggroRange || (provoked && dist < aggroRange * 2.5f))
                    && (provoked || !(WorldMob && gm != null && gm.Novice && OtherAggro()))
                    && (provoked || !CalmZone(gm)))
                    aggro = true;

                // For example, a level-10 non-elite has aggroRange 47 and leash 160. It gives up
                // beyond 141 units from the target or 240 from home, and it forgets its attacker.
                if (aggro && ((tgt == null || !tgt.IsAlive) || inTown || dist > aggroRange * 3f
                    || Vector3.Distance(pos, home) > leash * 1.5f))
                { aggro = false; beast.LastAttacker = null; wanderTarget = home; }

                // Lejos de todo y tranquila: las próximas búsquedas van a 1 de cada 4 frames.
                farIdle = !aggro && beast.LastAttacker == null && WorldMob && gm != null && dist > FarDist
                          && (gm.PlayerPosition - pos).sqrMagnitude > 40000f;
            }

            if (aggro)
            {
                Vector3 to = target.position - pos; to.y = 0f;
                Vector3 dir = to.sqrMagnitude > 0.01f ? to.normalized : transform.forward;
                Vector3 side = Vector3.Cross(Vector3.up, dir) * strafeSign;
                strafeTimer -= dt;
                if (strafeTimer <= 0f) { strafeTimer = Random.Range(2f, 4.5f); strafeSign = -strafeSign; }

                // There are three bands: approach beyond attackRange, back off while strafing
                // inside 35 % of it, and otherwise circle mostly sideways.
                if (dist > attackRange)
                {
                    input.move = dir;
                    input.boost = dist > attackRange * 2f && beast.energy > beast.stats.maxEnergy * 0.5f;
                }
                else if (dist < attackRange * 0.35f)
                    input.move = (-dir * 0.6f + side).normalized * 0.85f;   // demasiado cerca: se aleja
                else
                    input.move = (side * 0.85f + dir * 0.15f).normalized * 0.65f;

                // Apunta a la altura de apuntado del objetivo, con más dispersión de lejos.
                float spread = (1.2f + dist * 0.045f) * (beast.elite || rivalMode ? 0.6f : 1f);
                input.aim = target.position + Vector3.up * tgt.AimHeight
                          + Random.insideUnitSphere * spread;
                input.hasAim = true;
                // Fires only within weapon range, during the first 2.2 s of each 3.4 s cycle.
                burstTimer += dt;
                if (burstTimer > 3.4f) burstTimer = 0f;
                input.fire = dist < beast.stats.weapon.range && burstTimer < 2.2f;
                if (beast.elite && dist < 16f) input.special = true;   // "grito" cuando alcanza
                if (rivalMode && dist < 25f && beast.energy > 40) input.special = true;
            }
            else
            {
                wanderTimer -= dt;
                // On frames without a search, input.move is only rewritten while the beast is more
                // than 4 units from the wander point; otherwise the previous value stays.
                Vector3 toHome = wanderTarget - pos; toHome.y = 0f;
                if (tick)
                {
                    // A new wander point is picked every 4 to 9 s, or on arrival within 4 units,
                    // up to 45 units from home (8 for raiders).
                    if (wanderTimer <= 0f || toHome.magnitude < 4f)
                    {
                        wanderTimer = Random.Range(4f, 9f);
                        Vector2 o = Random.insideUnitCircle * (raiderMode ? 8f : 45f);
                        wanderTarget = home + new Vector3(o.x, 0f, o.y);
                        toHome = wanderTarget - pos; toHome.y = 0f;
                    }
                }
                // En reposo: caminando suave; raider y rival van decididos.
                if (tick || toHome.magnitude > 4f)
                    input.move = toHome.magnitude > 4f
                        ? toHome.normalized * (rivalMode || raiderMode ? 0.9f : 0.45f)
                        : Vector3.zero;
                input.hasAim = false;
            }

            // Zona calmada: no sale de su radio alrededor del centro de zona.
            if (CalmZone(gm))
            {
                // The check looks 6 units ahead along the intended move.
                float radius = beast.IsBoss ? AlphaCalmRadius : 66f;
                Vector3 off = pos - zoneCenter; off.y = 0f;
                Vector3 next = off + input.move * 6f; next.y = 0f;
                if (next.magnitude > radius)
                {
                    // Outside the radius the beast heads back inward. On the edge the move is
                    // projected onto the tangent, so it slides along the circle.
                    if (off.magnitude > radius || off.sqrMagnitude < 0.01f)
                        input.move = off.sqrMagnitude < 0.01f ? Vector3.zero : -off.normalized * 0.8f;
                    else
                        input.move = Vector3.ProjectOnPlane(input.move, off.normalized);
                    input.boost = false;
                    if (!aggro) wanderTarget = zoneCenter + off.normalized * (radius * 0.6f);
                }
            }

            // Nadie camina hacia el pueblo: se desvía antes de llegar.
            Vector3 ahead = pos + input.move * 12f;
            // This runs after the calm-zone clamp, so steering away from town wins. It looks 12
            // units ahead with a 25-unit margin.
            if (!arenaMode && !raiderMode && gm != null && gm.IsInTown(ahead, 25f))
            {
                Vector3 away = pos - gm.NearestSafeCenter(pos); away.y = 0f;
                input.move = away.normalized;   // se aleja del centro seguro
                wanderTarget = pos + away.normalized * 40f;
            }

            // Atorada: quiere moverse pero no avanza; salta y cambia de lado.
            if (input.move.sqrMagnitude > 0.1f && beast.Speed < 1f)
            {
                // A squared move above 0.1 means a magnitude above about 0.32. After 1.2 s of
                // trying at speed under 1, the beast jumps.
                stuckTimer += dt;
                if (stuckTimer > 1.2f)
                { input.jump = true; stuckTimer = 0f; strafeSign = -strafeSign; }
            }
            else stuckTimer = 0f;
        }
    }

    /// <summary>
    /// Utilidades de combate genéricas (daño en área, detección de
    /// objetivos…). Separadas de PlayerCombat para no duplicar código
    /// entre jugador, compañeros y bestias salvajes.
    /// </summary>
    public static class CombatUtil
    {
        /// <summary>
        /// At most 256 colliders are returned, and any extra hits are dropped.
        /// </summary>
        static readonly Collider[] overlap = new Collider[256];
        static readonly System.Collections.Generic.Stack<List<Collider>> hitPool = new System.Collections.Generic.Stack<List<Collider>>();
        static readonly System.Collections.Generic.Stack<HashSet<IDamageable>> donePool = new System.Collections.Generic.Stack<HashSet<IDamageable>>();

        /// <summary>Daña a todo IDamageable enemigo dentro del radio.</summary>
        public static int AreaDamage(Vector3 center, float radius, float damage,
                                      Team team, object source,
                                      HashSet<IDamageable> exclude = null,
                                      bool falloff = false, DamageType dtype = DamageType.Neutral)
        {
            // Todas las capas salvo Ignore Raycast.
            int c = Physics.OverlapSphereNonAlloc(center, radius, overlap, ~(1 << 2),
                                                   QueryTriggerInteraction.Ignore);
            var hits = hitPool.Count > 0 ? hitPool.Pop() : new List<Collider>(64);
            var done = donePool.Count > 0 ? donePool.Pop() : new HashSet<IDamageable>();
            // Results are copied out of the shared buffer before any damage is applied, so a
            // nested AreaDamage triggered from TakeDamage can reuse it. The pools give each nested
            // call its own list and set.
            for (int i = 0; i < c; i++) hits.Add(overlap[i]);
            int hitCount = 0;
            // The finally block returns both collections to the pools, cleared, even if TakeDamage
            // throws.
            try
            {
                for (int i = 0; i < hits.Count; i++)
                {
                    var col = hits[i];
                    if (col == null) continue;
                    var d = col.GetComponentInParent<IDamageable>();
                    if (d == null || d.Team == team || !d.IsAlive) continue;
                    // A target with several colliders is damaged only once per call.
                    if (done.Contains(d)) continue;
                    if (exclude != null && exclude.Contains(d)) continue;
                    done.Add(d);
                    // Hit targets are added to the caller's exclude set, so a later call that
                    // passes the same set skips them.
                    if (exclude != null) exclude.Add(d);
                    // Falloff measures from the closest point on the collider, so a centre inside
                    // it deals full damage. With radius 10, a point 5 away takes 0.7x.
                    Vector3 hp = col.ClosestPoint(center);
                    // falloff: el daño máx se da al centro y se reduce al 40 % en el borde
                    float f = falloff ? Mathf.Lerp(1f, 0.4f, Vector3.Distance(hp, center) / Mathf.Max(0.1f, radius)) : 1f;
                    float m = TypeMultiplier(d, dtype);
                    d.TakeDamage(damage * f * m, hp, source);
                    if (team == Team.Player && GameManager.Instance != null)
                        GameManager.Instance.NotifyPlayerHit(m);
                    hitCount++;
                }
            }
            finally
            {
                hits.Clear();
                done.Clear();
                hitPool.Push(hits);
                donePool.Push(done);
            }
            return hitCount;
        }

        /// <summary>
        /// Multiplicador del tipo de daño frente al rasgo de la especie.
        /// El daño RECIBIDO por una bestia se ajusta por el tipo del ATACANTE.
        /// </summary>
        public static float TypeMultiplier(IDamageable d, DamageType dtype)
        {
            var bc = d as BeastController;
            // Multiplicador global del cielo por tipo de daño
            float sm = SkySystem.DamageTypeMult(dtype);
            if (bc == null || bc.data == null) return sm;
            return Catalog.DamageMultiplier(dtype, bc.data.Trait) * sm;
        }

        /// <summary>Color del tipo para dar color a los disparos.</summary>
        public static Color WeaponColor(WeaponType t)
        {
            switch (t)
            {
                case WeaponType.Laser: return new Color(0.3f, 1f, 0.5f);
                case WeaponType.Missile: return new Color(1f, 0.65f, 0.2f);
                case WeaponType.Rail: return new Color(0.7f, 0.5f, 1f);
                default: return new Color(0.3f, 0.85f, 1f);
            }
        }
    }
}
