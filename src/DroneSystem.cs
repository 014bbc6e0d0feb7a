using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Dron de apoyo: un dron desplegable que acompaña al jugador y se comporta según el modo elegido:
    /// Reparación (cura pasiva a la pupilo), Ataque (fija a las salvajes cercanas) o Recolector (mejora chatarra y materiales).
    /// Tablero: KitMesh.Attach("dron_cuerpo"/"dron_rotor"/"dron_motores").
    /// </summary>
    public class DroneSystem : MonoBehaviour
    {
        public enum Mode { Reparacion, Ataque, Recolector }
        public const int MaxLevel = 3;

        // Referencia estática para que otros sistemas lo consulten sin buscarlo en la escena
        public static DroneSystem Instance { get; private set; }

        Transform drone, helices;
        float fireT;

        /// <summary>
        /// Indexed directly by profile.droneMode, so the order must match the Mode enum.
        /// </summary>
        public static readonly string[] ModeNames = { L.T("Reparación"), L.T("Ataque"), L.T("Recolector") };
        public static readonly string[] ModeDesc =
        {
            L.T("Si no recibes daño en 3 s, repara 1.5% de vida por segundo (×nivel)."),
            L.T("Dispara a la salvaje más cercana a 30 m. Daño 8 + 2·nivel de tu bestia (×nivel del dron)."),
            L.T("+15% de chatarra por derribo (×nivel) y 20% de probabilidad de 1 material extra en los biomas.")
        };
        public static readonly int[] UpCredits = { 2000, 5000, 12000 };
        public static readonly int[] UpFragments = { 8, 15, 30 };
        public static readonly int[] UpMats = { 0, 5, 10 };

        /// <summary>
        /// Instance is static and outlives the scene, so it is cleared here.
        /// </summary>
        static void ResetStatics() { Instance = null; }

        /// <summary>
        /// The last DroneSystem to wake becomes the shared instance.
        /// </summary>
        void Awake() { Instance = this; }

        /// <summary>
        /// Returns 0 when there is no profile or the drone feature is off. Every caller treats 0 as
        /// "no drone".
        /// </summary>
        public static int Level(PlayerProfile p) => (p == null || !Content.On(Content.Feature.Dron)) ? 0 : Mathf.Clamp(p.droneLevel, 0, MaxLevel);
        /// <summary>
        /// A null profile or an out-of-range stored value falls back into 0..2, so a null profile
        /// reads as Reparacion.
        /// </summary>
        public static Mode CurrentMode(PlayerProfile p) => (Mode)Mathf.Clamp(p != null ? p.droneMode : 0, 0, 2);
        /// <summary>
        /// Power is 1.0 at level 1, 1.5 at level 2 and 2.0 at level 3, before the commander
        /// multiplier. Level 0 would give 0.5, so callers check Level &gt; 0 first.
        /// </summary>
        public static float Power(PlayerProfile p) => (1f + 0.5f * (Level(p) - 1)) * Commander.DronePowerMult(p);

        // Arma el dron con piezas de tablero y luego lo viste con la malla de Meshy
        void Build()
        {
            drone = new GameObject("DronDeApoyo").transform;

            var body = Mats.Solid(new Color(0.25f, 0.27f, 0.30f), 0.70f, 0.60f);
            var panel = Mats.Solid(new Color(0.78f, 0.78f, 0.76f), 0.40f, 0.50f);
            var accent = Mats.Solid(new Color(0.95f, 0.50f, 0.12f), 0.40f, 0.50f);
            var dark = Mats.Solid(new Color(0.10f, 0.10f, 0.115f), 0.70f, 0.42f);
            var metal = Mats.Solid(new Color(0.55f, 0.50f, 0.42f), 0.90f, 0.55f);
            var glow = Mats.Glow(new Color(0.30f, 1f, 0.80f), 2f);
            // Any slot not listed here falls through to the metal material.
            System.Func<MP, Material> P = m => m == MP.Glow ? glow : m == MP.Dark ? dark : m == MP.Accent ? accent : m == MP.Sec ? panel : m == MP.Prim ? body : metal;
            KitMesh.Attach(drone, "dron_cuerpo", P, k =>
            {
                // Cuerpo central con placas y paneles
                var core = new Ring[]
                {
                    new Ring(new Vector3(0, 0, -0.42f), 0.20f, 0.16f, 2.4f), new Ring(new Vector3(0, 0, -0.10f), 0.36f, 0.26f, 2.4f),
                    new Ring(new Vector3(0, 0, 0.25f), 0.32f, 0.24f, 2.4f), new Ring(new Vector3(0, -0.02f, 0.45f), 0.18f, 0.15f, 2.4f)
                };
                k.Loft(MP.Dark, 10, core);
                k.Panels(core, 2, 2, Mathf.PI * 0.04f, Mathf.PI * 0.6f, 0.05f, 0.95f, (i, j) => (i + j) % 2 == 0 ? MP.Sec : MP.Prim, 0.025f, 0.92f);
                // Cámara (ojo brillante) al frente
                k.Cyl(MP.Metal, new Vector3(0, 0, 0.42f), new Vector3(0, 0, 0.5f), 0.14f, 0.12f, 12);
                k.Cyl(MP.Glow, new Vector3(0, 0, 0.5f), new Vector3(0, 0, 0.53f), 0.09f, 0.09f, 12);
                k.GlowBar(new Vector3(0, 0.27f, -0.25f), new Vector3(0, 0.27f, 0.2f), Vector3.up * 1f, 0.025f, 0.025f);
                // BRAZOS RADIALES + soporte de cada helice
                for (int i = 0; i < 4; i++)
                {
                    // The arms sit on the diagonals (45°, 135°, ...) at radius 0.62, the same
                    // angles and radius the motor glows use in 'dron_motores'.
                    var d = Quaternion.Euler(0, 45 + i * 90, 0) * Vector3.forward;
                    k.Cyl(MP.Prim, d * 0.25f, d * 0.62f + Vector3.up * 0.12f, 0.05f, 0.04f, 6);      // brazo hacia el aro
                    k.Cyl(MP.Accent, d * 0.62f + Vector3.up * 0.05f, d * 0.62f + Vector3.up * 0.25f, 0.09f, 0.08f, 10); // soporte bajo cada helice
                }
                // Pata de aterrizaje central
                k.Cyl(MP.Dark, new Vector3(0, -0.24f, 0.05f), new Vector3(0, -0.36f, 0.12f), 0.05f, 0.04f, 6);
            });                                                                                                 // tablero 'dron_cuerpo'
            // The rotor hangs from its own pivot because Update spins only this transform.
            // Attaching blades to the drone would freeze them.
            helices = Shapes.Pivot("Helices", drone, Vector3.up * 0.34f);
            KitMesh.Attach(helices, "dron_rotor", P, k =>
            {
                k.Cyl(MP.Metal, Vector3.down * 0.08f, Vector3.up * 0.03f, 0.06f, 0.05f, 10);
                // 4 hojas inclinadas
                for (int i = 0; i < 4; i++)
                {
                    var d = Quaternion.Euler(0, i * 90, 0) * Vector3.forward;
                    k.Plate(MP.Dark, d * 0.36f, Quaternion.AngleAxis(12, d) * Vector3.up, d, 0.06f, 0.33f, 0.014f, 4, 0.3f);
                }
            });                                // tablero 'dron_rotor'
            KitMesh.Attach(drone, "dron_motores", P, k =>
            {
                for (int i = 0; i < 4; i++) { var d = Quaternion.Euler(0, 45 + i * 90, 0) * Vector3.forward * 0.62f; k.Cyl(MP.Glow, d + Vector3.up * 0.04f, d + Vector3.up * 0.02f, 0.065f, 0.065f, 10); }
            });      // tablero 'dron_motores'
            MeshyWorld.Dress(drone, "d_dron", MeshyWorld.Fit.Long, 0f, 1f, false, new Bounds(new Vector3(0, 0.05f, 0), new Vector3(1.5f, 0.85f, 1.1f))); // malla del dron de apoyo
        }

        void Update()
        {
            var gm = GameManager.Instance;
            // The drone is hidden, not destroyed, in the title screen and solo trials, so it is
            // not rebuilt when it comes back.
            if (gm == null || gm.Profile == null || gm.InTitle || TowerSystem.SoloTrial)
            {
                if (drone != null) drone.gameObject.SetActive(false);
                return;
            }
            bool hasDrone = Level(gm.Profile) > 0;
            if (!hasDrone)
            {
                if (drone != null) drone.gameObject.SetActive(false);
                return;
            }
            // The drone is built lazily, only once a level above 0 exists.
            if (drone == null) Build();
            drone.gameObject.SetActive(true);

            // La tecla de modo del dron alterna el modo (en el mundo, sin diálogos ni menús abiertos)
            if (!gm.HangarOpen && !gm.DialogOpen && !OptionsUI.IsOpen && GInput.Down(GKey.DroneMode))
            {
                // Cycles 0 → 1 → 2 → 0 in enum order.
                gm.Profile.droneMode = (gm.Profile.droneMode + 1) % 3;
                gm.Toast(L.T("Dron: modo ") + ModeNames[gm.Profile.droneMode] + " — " + ModeDesc[gm.Profile.droneMode], 4f);
                Sfx.Play2D(Sfx.Click, 1f);
            }

            // Flota siguiendo al jugador / pupilo: órbita suave y bamboleo
            Transform t = (gm.Piloting && gm.Deployed != null) ? gm.Deployed.transform : (gm.Pilot != null ? gm.Pilot.transform : null);
            if (t == null) return;
            // The drone floats 2 m above the deployed creature's height, or a flat 3 m above the
            // pilot.
            float alt = gm.Piloting && gm.Deployed != null ? gm.Deployed.Height + 2.0f : 3.0f;
            float orb = Time.time * 1.2f;
            // The drone circles at a 3 m radius, one lap about every 5.2 s (2π / 1.2), and bobs
            // ±0.3 m.
            var goal = t.position + new Vector3(Mathf.Sin(orb) * 3f, alt + Mathf.Sin(Time.time * 2.3f) * 0.3f, Mathf.Cos(orb) * 3f);
            // Catch-up smoothing: at 60 fps each frame closes about 6.7% (4/60) of the gap to the
            // goal.
            drone.position = Vector3.Lerp(drone.position, goal, Time.deltaTime * 4f);
            // 900°/s is 2.5 rotor turns per second.
            if (helices != null) helices.Rotate(0, 900f * Time.deltaTime, 0);

            var mode = CurrentMode(gm.Profile);
            float pwr = Power(gm.Profile);

            // Reparación: cura pasiva a la pupilo si no recibió daño en 3 s
            var target = gm.Piloting ? gm.Deployed : null;
            bool passiveHeal = mode == Mode.Reparacion || Commander.Has(gm.Profile, "mc_enjambre"); // con «mc_enjambre» la curación pasiva funciona en cualquier modo
            // Heals 0.015 × power per second, so 0.03 per second at power 2. The heal waits until
            // 3 s have passed since the last hit and stops at full health.
            if (passiveHeal && target != null && target.IsAlive && Time.time - target.LastHurtTime > 3f && target.hp < target.stats.maxHp)
                target.Heal(0.015f * pwr * Time.deltaTime);
            // Con «mc_dronrep»: también repara a los aliados
            if (mode == Mode.Reparacion && Commander.Has(gm.Profile, "mc_dronrep"))
                foreach (var a in gm.Companions)
                    if (a != null && a.IsAlive && Time.time - a.LastHurtTime > 3f && a.hp < a.stats.maxHp) a.Heal(0.010f * pwr * Time.deltaTime);

            // Ataque: dispara a la salvaje viva más cercana a 30 m, cada ~0.7 s
            if (mode == Mode.Ataque && gm.Spawner != null && !gm.HangarOpen)
            {
                fireT -= Time.deltaTime;
                if (fireT <= 0f)
                {
                    // 900 is 30 m squared. Only targets closer than 30 m to the drone can win.
                    BeastController best = null; float bd = 900f;
                    foreach (var b in gm.Spawner.All())
                    {
                        if (b == null || !b.IsAlive) continue;
                        // Squared distances avoid a square root and compare against the squared
                        // range.
                        float d = (b.transform.position - drone.position).sqrMagnitude;
                        if (d < bd) { bd = d; best = b; }
                    }
                    if (best != null)
                    {
                        // The 0.7 s reload is set even when the weapon lookup fails and no shot
                        // leaves.
                        fireT = 0.7f;
                        var w = Catalog.GetPart("w_pulse_1");
                        // 8 + 2 × nivel de la bestia activa (igual que el arma de la bestia pupilo), × nivel del dron
                        float dmg = (8 + 2 * (gm.Profile.ActiveBeast?.level ?? 1)) * pwr;
                        Vector3 aim = best.transform.position + Vector3.up * best.AimHeight;
                        // The shot is credited to the deployed creature if there is one, otherwise
                        // to the pilot.
                        object owner = gm.Deployed != null ? (object)gm.Deployed : gm.Pilot;
                        if (w != null) Projectile.Fire(drone.position, aim - drone.position, w, dmg, Team.Player, owner, null, 0.6f);
                    }
                    else fireT = 0.3f; // reintenta pronto si no hay salvaje en rango
                }
            }
        }

        // ---------- Recolector: apoyo a bioma / derribo ----------
        /// <summary>Multiplicador de chatarra (×nivel) si el modo activo es Recolector.</summary>
        public static float ScrapMult(PlayerProfile p) => (Level(p) > 0 && CurrentMode(p) == Mode.Recolector) ? 1f + 0.15f * Power(p) : 1f;

        /// <summary>Probabilidad del 20% de material extra en los biomas (modo Recolector).</summary>
        public static bool ExtraMatRoll(PlayerProfile p) => Level(p) > 0 && CurrentMode(p) == Mode.Recolector && Random.value < 0.2f;
    }
}
