/*
 * Drives the in-game clock, the sun and moon lighting, and storms that depend on the biome, all
 * from one scene component reached through the static Instance. Each frame Update advances the
 * hour, sets the light angle, intensity and ambient colour from Daylight, announces changes
 * between night and day, then hands off to UpdateStorm. Storm state lives in CurrentStorm plus the
 * Time.time deadlines nextStorm, stormEnd and nextBolt. Electric storms start Bolt coroutines that
 * show a warning and then damage what is near a point. The static helpers return neutral values
 * when no instance exists.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // ================================================================
    // Ciclo día/noche y TORMENTAS dinámicas.
    //
    // DÍA Y NOCHE: el sol gira con la hora, la luz y la temperatura de
    // color cambian, y de NOCHE (20:30-04:30) las bestias salvajes son
    // +2 niveles pero sueltan +30% de chatarra — explorar de noche es
    // arriesgado y compensa. Avisa en pantalla al anochecer/amanecer.
    //
    // TORMENTAS: cada ~4-12 min suena un aviso y empieza una tormenta
    // (2-3 min) según el bioma — rayos, arena, ceniza o ventisca —
    // con efectos reales.
    // ================================================================
    public class SkySystem : MonoBehaviour
    {
        public static SkySystem Instance { get; private set; }
        /// <summary>
        /// Runs before scene load in each play session, so a stale Instance from an earlier run
        /// cannot survive when Unity skips domain reload.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; }

        /// <summary>
        /// The numeric order matters: StormNames and StormEffects are indexed by (int)Storm, and
        /// Ninguna at 0 maps to empty strings.
        /// </summary>
        public enum Storm { Ninguna, Electrica, Arena, Ceniza, Ventisca }
        public Storm CurrentStorm { get; private set; } = Storm.Ninguna;
        public bool StormActive => CurrentStorm != Storm.Ninguna;
        // 24 min reales = 24 h en juego.
        public const float SecondsPerHour = 60f;
        /// <summary>
        /// Hours are a float in 0 to 24; each real second adds 1/60 hour, so 13.75 means 13:45.
        /// </summary>
        public float hour = 9f;             // hora de inicio 09:00

        /// <summary>
        /// Night is checked as two ranges because it crosses midnight: from 20.5 to 24, and from 0
        /// to 4.5.
        /// </summary>
        public static bool IsNight => Instance != null && (Instance.hour >= 20.5f || Instance.hour < 4.5f);
        // 0..1: cuánto de "mediodía" es ahora (sube con el sol, baja de noche).
        public static float Daylight => Instance == null ? 1f : Mathf.Clamp01(Mathf.Sin((Instance.hour - 5f) / 15f * Mathf.PI) * 1.4f);
        public static Storm StormHere => Instance != null ? Instance.CurrentStorm : Storm.Ninguna;
        /// <summary>
        /// These multipliers are read by other systems: a sand storm scales movement to 85% and a
        /// blizzard scales regeneration to 70%; every other state gives 1.
        /// </summary>
        public static float SpeedMult => StormHere == Storm.Arena ? 0.85f : 1f;
        public static float RegenMult => StormHere == Storm.Ventisca ? 0.7f : 1f;

        // Bonus de daño por tipo según la tormenta: la eléctrica refuerza
        // Energía y la de ceniza, Explosivo.
        public static float DamageTypeMult(DamageType t)
        {
            Storm s = StormHere;
            if (s == Storm.Electrica && t == DamageType.Energia) return 1.20f;
            if (s == Storm.Ceniza && t == DamageType.Explosivo) return 1.20f;
            return 1f;
        }

        // Reloj para mostrar (HH:MM).
        public static string ClockText()
        {
            if (Instance == null) return "";
            // Example: hour 13.75 gives h 13 and m floor(0.75 × 60) = 45, which is shown as 13:45.
            int h = Mathf.FloorToInt(Instance.hour) % 24;
            int m = Mathf.FloorToInt((Instance.hour - Mathf.Floor(Instance.hour)) * 60f);
            return $"{h:00}:{m:00}" + (IsNight ? L.T(" · noche") : "");
        }

        /// <summary>
        /// These are absolute Time.time deadlines: when the next storm may start, when the current
        /// storm ends, and when the next bolt may fall.
        /// </summary>
        float stormEnd, nextStorm, nextBolt;
        Light sun, moon;
        /// <summary>
        /// Compared with IsNight every frame, so the toast fires only when the value changes.
        /// </summary>
        bool wasNight = false;

        void Awake()
        {
            Instance = this;
            // The first storm comes 240 to 420 seconds after startup; later gaps are set when each
            // storm ends.
            nextStorm = Time.time + UnityEngine.Random.Range(240f, 420f);
        }

        void EnsureLights()
        {
            if (sun == null)
            {
                // Takes the first directional light not named Luna, so the moon made below is
                // never picked as the sun; while no such light exists, the search repeats every
                // frame.
                foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional && l.gameObject.name != "Luna") { sun = l; break; }
                if (sun != null) RenderSettings.sun = sun;   // sol y reflejos conectados
            }

            if (moon == null)
            {
                // The moon starts at zero intensity with no shadows; Update raises it only as
                // Daylight falls.
                var go = new GameObject("Luna");
                moon = go.AddComponent<Light>();
                moon.type = LightType.Directional;
                moon.color = new Color(0.55f, 0.65f, 1f);
                moon.shadows = LightShadows.None;
                moon.intensity = 0f;
                go.transform.rotation = Quaternion.Euler(55f, 150f, 0f);
            }
        }

        void Update()
        {
            GameManager gm = GameManager.Instance;
            // Without a manager or a world, the clock does not advance and the lights are not
            // touched.
            if (gm == null || gm.World == null) return;
            EnsureLights();

            float dt = Time.deltaTime;
            // The clock stands still on the title screen, but the lighting below is still
            // refreshed.
            if (!gm.InTitle)
                hour = (hour + dt / SecondsPerHour) % 24f;

            // Sol: gira con la hora.
            float ang = (hour - 5f) / 15f * 180f;              // de 5:00 a 20:00 = 0..180°
            // Daylight is sin((hour − 5) / 15 · π) · 1.4, clamped to 0..1. Hour 6 gives about
            // 0.29, and roughly 8.8 to 16.2 gives 1. Before 05:00 and after 20:00 the sine is
            // negative, so the value is 0.
            float day = Daylight;
            if (sun != null)
            {
                // Pitch follows the hour: 05:00 gives 0°, 12:30 gives 90° and 20:00 gives 180°.
                // Outside those hours the angle leaves the 0–180 range while the intensity is
                // zero.
                sun.transform.rotation = Quaternion.Euler(ang, -35f, 0f);
                sun.intensity = 1.15f * Mathf.SmoothStep(0f, 1f, day);
                // The colour is fully white once daylight reaches 2/3 and turns orange toward dawn
                // and dusk.
                sun.color = Color.Lerp(new Color(1f, 0.55f, 0.35f), new Color(1f, 0.97f, 0.92f), Mathf.Clamp01(day * 1.5f));
                // Shadows switch off once daylight drops under 0.05.
                sun.shadows = day > 0.05f ? LightShadows.Soft : LightShadows.None;
            }
            // The moon shines at 0.3 in full dark and fades to 0 once daylight reaches 1/3.
            if (moon != null) moon.intensity = Mathf.Lerp(0.3f, 0f, Mathf.Clamp01(day * 3f));
            // Luz ambiente: azulada y oscura de noche, clara de día.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientLight = Color.Lerp(new Color(0.20f, 0.22f, 0.32f), new Color(0.55f, 0.57f, 0.60f), day);

            bool night = IsNight;
            // wasNight changes only outside the title screen, so a change that happens there is
            // announced once play resumes.
            if (night != wasNight && !gm.InTitle)
            {
                wasNight = night;
                gm.Toast(night
                    ? L.T("Cae la noche: las bestias salvajes son +2 niveles, pero sueltan +30% de chatarra.")
                    : L.T("Amanece. Las bestias vuelven a su fuerza normal."), 6f);
            }

            UpdateStorm(gm, dt);
        }

        // Prueba rápida: salta 3 horas (y, si puede, lanza el próximo aviso).
        public void DebugSkip()
        {
            // Wraps past midnight, so 22:00 becomes 01:00. Setting nextStorm to now lets the next
            // UpdateStorm start a storm, unless the title, the arena or novice mode stops it.
            hour = (hour + 3f) % 24f;
            if (CurrentStorm == Storm.Ninguna) nextStorm = Time.time;
            GameManager gm = GameManager.Instance;
            if (gm != null) gm.Toast(L.T("[Prueba] Hora: ") + ClockText(), 3f);
        }

        /// <summary>
        /// A new array is built on each access, so every entry goes through L.T each time; entries
        /// follow the Storm enum order.
        /// </summary>
        public static string[] StormNames => new[] { "", L.T("Tormenta eléctrica"), L.T("Tormenta de arena"), L.T("Lluvia de ceniza"), L.T("Ventisca") };
        public static string[] StormEffects => new[] { "",
            L.T("rayos caen cerca de ti · daño de Energía +20%"),
            L.T("poca visibilidad · todos se mueven 15% más lento"),
            L.T("ceniza ardiente · daño Explosivo +20%"),
            L.T("frío extremo · la energía se regenera 30% más lento") };

        void UpdateStorm(GameManager gm, float dt)
        {
            // Storms pause in the title and the arena, but the deadlines are Time.time values and
            // keep running out. A storm may therefore end or start right after the player returns.
            if (gm.InTitle || gm.InArena) return;

            if (CurrentStorm == Storm.Ninguna)
            {
                // In novice mode the deadline moves forward by each frame's time, which freezes
                // the countdown.
                if (gm.Novice) { nextStorm += dt; return; }   // paz en la escuela, con su aviso
                if (Time.time >= nextStorm)
                {
                    // Tormenta propia del bioma donde estás.
                    Biome b = gm.Biomes != null ? gm.Biomes.Current : Biome.Pradera;
                    // Tundra gives Ventisca, Volcan gives Ceniza and Desierto gives Arena. Every
                    // other biome gives an electric storm, and so does a missing biome system,
                    // which is treated as Pradera.
                    CurrentStorm = b == Biome.Tundra ? Storm.Ventisca
                                 : b == Biome.Volcan ? Storm.Ceniza
                                 : b == Biome.Desierto ? Storm.Arena : Storm.Electrica;
                    // A storm lasts 120 to 200 seconds, and the first bolt can fall 4 seconds in.
                    stormEnd = Time.time + UnityEngine.Random.Range(120f, 200f);
                    nextBolt = Time.time + 4f;
                    gm.Toast(L.T("¡") + StormNames[(int)CurrentStorm] + "! " + StormEffects[(int)CurrentStorm], 7f);
                    Sfx.Play2D(Sfx.Special, 0.6f);
                }
            }
            else
            {
                if (Time.time >= stormEnd)
                {
                    gm.Toast(StormNames[(int)CurrentStorm] + L.T(" terminó."), 4f);
                    CurrentStorm = Storm.Ninguna;
                    // The next storm comes 420 to 720 seconds after this one ends.
                    nextStorm = Time.time + UnityEngine.Random.Range(420f, 720f);
                    return;
                }
                if (CurrentStorm == Storm.Electrica && Time.time >= nextBolt)
                {
                    nextBolt = Time.time + UnityEngine.Random.Range(3f, 7f);
                    // Bolts land on the ground up to 35 units from the player. A point within 60
                    // units of town is skipped, but the bolt timer has already been reset.
                    Vector2 off = UnityEngine.Random.insideUnitCircle * 35f;
                    Vector3 p = gm.PlayerPosition + new Vector3(off.x, 0, off.y);
                    p.y = gm.GroundHeight(p);
                    if (!gm.IsInTown(p, 60f)) StartBolt(p);
                }
            }
        }

        void StartBolt(Vector3 p) { StartCoroutine(Bolt(p)); }

        IEnumerator Bolt(Vector3 p)
        {
            // Aviso con círculo antes de caer.
            var warn = Shapes.Make(PrimitiveType.Cylinder, null, p + Vector3.up * 0.1f, new Vector3(12f, 0.05f, 12f),
                Mats.Glow(new Color(0.6f, 0.8f, 1f), 1.5f));
            // The 12-wide warning disk stays for 1.5 seconds, and its radius matches the 6-unit
            // damage sphere below.
            yield return new WaitForSeconds(1.5f);
            if (warn != null) Destroy(warn);

            // The column is 120 tall and centred 60 up, so it rises from the strike point.
            Shapes.Make(PrimitiveType.Cube, null, p + Vector3.up * 60f, new Vector3(0.6f, 120f, 0.6f),
                Mats.Glow(new Color(0.8f, 0.9f, 1f), 6f)).AddComponent<Fader>().Init(0.25f, Vector3.zero, 0.05f);
            Effects.Ring(p, 7f, new Color(0.6f, 0.85f, 1f), 18);
            Effects.Spark(p + Vector3.up, new Color(0.8f, 0.9f, 1f), 4f, 0.3f);
            Sfx.PlayAt(Sfx.Explosion, p, 1f, 0.1f);

            // A target with several colliders in the sphere would appear more than once; the set
            // makes it take damage only once.
            var hit = new HashSet<IDamageable>();
            foreach (var c in Physics.OverlapSphere(p, 6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                var d = c.GetComponentInParent<IDamageable>(); if (d == null || !d.IsAlive || d is OreNode || !hit.Add(d)) continue;
                var beast = d as BeastController;
                // Beasts lose 8% of their max HP, for example 40 of 500; any other damageable
                // takes a flat 20.
                float dmg = beast != null ? beast.stats.maxHp * 0.08f : 20f;
                d.TakeDamage(dmg, p, null);
            }
        }
    }
}
