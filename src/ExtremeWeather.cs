/*
 * Runs timed extreme-weather events, the operator's gadgets and the trap zones they place.
 * ExtremeWeather's Update counts down while the player is deployed in the open world. When the
 * countdown ends, it picks an event from the biome under the player and runs that event's
 * per-frame update until its time runs out or the player enters an arena. Eruption and meteor
 * events attach WeatherImpact components to warning discs; each one drops a sphere, then calls
 * OnImpact to damage nearby beasts and, for meteors, leaves a collectible shard kept in two
 * parallel lists. GadgetSystem reads key presses, checks ownership and cooldowns, and starts a
 * scan window, places a TrapZone or deploys turrets; each TrapZone keeps spawner beasts inside its
 * radius slowed until it expires.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace MecaBestias
{
    // Eventos climáticos extremos: bestias + mundo abierto. El primero llega a los 6 min y luego cada 12–18 min (o con DebugStart); dura 75–120 s:
    // - Erupción (Volcán): círculos naranjas que explotan cerca de ti y vetas de magma que brotan.
    // - Aurora (Tundra): bonus de XP y de doma + cortinas de luz en el cielo.
    // - Lluvia de meteoritos (Desierto): impactos que hieren; los cráteres dan "Fragmentos estelares".
    public class ExtremeWeather : MonoBehaviour
    {
        public enum Kind { Erupcion, Aurora, Meteoritos }
        /// <summary>
        /// Names, Colors, Duration and the message and hint arrays below are all indexed by
        /// (int)Kind, so their order must match the enum: Erupcion, Aurora, Meteoritos.
        /// </summary>
        public static readonly string[] Names = new[] { L.T("ERUPCIÓN VOLCÁNICA"), L.T("AURORA BOREAL"), L.T("LLUVIA DE METEORITOS") };
        public static readonly Color[] Colors = new[] {
            new Color(1f, 0.45f, 0.1f), new Color(0.35f, 1f, 0.7f), new Color(0.7f, 0.8f, 1f) };
        /// <summary>
        /// Event length in seconds per kind: eruption 90, aurora 120, meteors 75.
        /// </summary>
        static readonly float[] Duration = { 90f, 120f, 75f };

        public static ExtremeWeather Instance { get; private set; }
        public static bool Enabled => Content.On(Content.Feature.ClimaExtremo);
        public bool Active { get; private set; }
        public Kind Current { get; private set; }
        static void ResetStatics() => Instance = null;
        // Bonificaciones durante la Aurora.
        public static float XpMult => Instance != null && Instance.Active && Instance.Current == Kind.Aurora ? 1.5f : 1f;
        public static float TameBonus => Instance != null && Instance.Active && Instance.Current == Kind.Aurora ? 0.03f : 0f;

        /// <summary>
        /// timer is the countdown to the next event, starting at 360 s; left is the time remaining
        /// in the active event.
        /// </summary>
        float timer = 360f, left;
        /// <summary>
        /// Seconds until the next eruption disc or meteor; Begin sets it to 2, so the first spawn
        /// comes 2 s into an event.
        /// </summary>
        float spawnT;
        /// <summary>
        /// Meteor waves started in the current shower, capped at 7.
        /// </summary>
        int spawned;
        Transform fx;                       // raíz temporal de los efectos de esta ocurrencia
        /// <summary>
        /// Survives End; the veins are only replaced when the next eruption begins.
        /// </summary>
        Transform magmaRoot;
        /// <summary>
        /// Aurora curtains are children of fx, so destroying fx in End removes them.
        /// </summary>
        List<Transform> bands = new List<Transform>();
        /// <summary>
        /// shards and shardExpire are parallel lists: the same index refers to one shard, so every
        /// add and remove must touch both.
        /// </summary>
        readonly List<Transform> shards = new List<Transform>();
        readonly List<float> shardExpire = new List<float>();
        System.Random rng = new System.Random();

        void Awake() => Instance = this;
        void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.World == null || gm.Profile == null || gm.InTitle || !Enabled) return;
            float dt = Time.deltaTime;
            // Shards are updated even with no event active, so shards from a finished shower can
            // still be collected or expire.
            UpdateShards(gm);
            if (!Active)
            {
                // In an arena, without a deployed beast or in novice mode the countdown pauses
                // rather than resetting.
                if (gm.InArena || gm.Deployed == null || gm.Novice) return;
                timer -= dt;
                if (timer <= 0f) Begin(gm, KindForBiome(gm));
                return;
            }
            left -= dt;
            // Entering an arena cuts the event short without the end toast, but End still saves.
            if (gm.InArena) { End(gm, false); return; }
            switch (Current)
            {
                case Kind.Erupcion: UpdateEruption(gm, dt); break;
                case Kind.Aurora: UpdateAurora(gm); break;
                case Kind.Meteoritos: UpdateMeteors(gm, dt); break;
            }
            // End is checked after the kind's update, so the last frame can still spawn.
            if (left <= 0f) End(gm, true);
        }

        /// <summary>
        /// Volcano gives an eruption and tundra an aurora; any other biome gives a meteor shower.
        /// </summary>
        static Kind KindForBiome(GameManager gm)
        {
            float f; var b = WorldGenerator.BiomeAt(gm.PlayerPosition, out f);
            if (b == Biome.Volcan) return Kind.Erupcion;
            if (b == Biome.Tundra) return Kind.Aurora;
            return Kind.Meteoritos;
        }

        /// <summary>
        /// Skips the countdown and the deployed and novice checks, but not the active or arena
        /// checks.
        /// </summary>
        public void DebugStart()
        {
            var gm = GameManager.Instance;
            if (gm == null || Active || gm.InArena) return;
            Begin(gm, KindForBiome(gm));
        }

        void Begin(GameManager gm, Kind k)
        {
            Active = true; Current = k; left = Duration[(int)k]; spawnT = 2f; spawned = 0;
            // Root for every effect of this occurrence (discs, curtains); End destroys it as a
            // whole.
            fx = new GameObject("ClimaExtremo").transform;
            string[] msg =
            {
                L.T("¡El volcán despertó! Lluvia de lava: si ves un círculo naranja en el suelo, ¡muévete! Y han brotado vetas de magma."),
                L.T("Una aurora boreal ilumina el cielo... dicen que las bestias se vuelven más dóciles y se aprende más rápido (+50% XP, +3% doma)."),
                L.T("¡Lluvia de meteoritos! Donde caigan quedarán Fragmentos estelares: pasa encima para recogerlos.")
            };
            gm.Say(msg[(int)k], 8f, k == Kind.Aurora);
            Sfx.Play2D(Sfx.Special, 1f);
            if (k == Kind.Aurora) BuildAurora();
            if (k == Kind.Erupcion) SpawnMagmaVeins(gm); // vetas de magma brotan del volcán durante la erupción
            BiomeMats.Ensure(gm.Profile);
            // One bit per kind records that it was seen; meteors set bit 2 (value 4), and |= keeps
            // earlier bits.
            gm.Profile.weatherSeen |= 1 << (int)k;
        }

        void End(GameManager gm, bool natural)
        {
            // The next event comes 720–1080 s after this one ends.
            Active = false; timer = UnityEngine.Random.Range(720f, 1080f);
            bands.Clear();
            // Warning discs that have not landed are children of fx, so their impacts are
            // cancelled and never deal damage.
            if (fx != null) Destroy(fx.gameObject);
            fx = null;
            // Current still holds the ending kind because End does not reset it.
            if (natural) gm.Toast(Names[(int)Current] + L.T(" terminó."), 3f);
            gm.Save();
        }

        // ---------- Erupción: lluvia de minas cerca del jugador ----------
        void UpdateEruption(GameManager gm, float dt)
        {
            spawnT -= dt;
            if (spawnT > 0f) return;
            // With gaps of 0.9–1.5 s, a 90 s eruption produces roughly 60 to 100 discs.
            spawnT = UnityEngine.Random.Range(0.9f, 1.5f);
            Vector3 me = gm.PlayerPosition;
            Vector2 off = UnityEngine.Random.insideUnitCircle * 40f;
            Vector3 at = me + new Vector3(off.x, 0f, off.y);
            // A quarter of the discs land exactly under the player instead of within the 40 m
            // circle.
            if (UnityEngine.Random.value < 0.25f) at = me;          // a veces directo bajo tus pies
            // spawnT was already reset, so a disc rejected for being in town is simply skipped.
            if (gm.IsInTown(at, 10f)) return;
            at.y = gm.GroundHeight(at);
            var warn = Shapes.Make(PrimitiveType.Cylinder, fx, at + Vector3.up * 0.15f,
                new Vector3(12f, 0.05f, 12f), Mats.Glow(Colors[0], 2.5f));
            // Lands after 1.6 s with radius 6; damage is 40 + 6 × level, e.g. 100 at level 10.
            SpawnImpact(warn.transform, at, 1.6f, 6f, 40f + 6f * PlayerLevel(gm),
                Colors[0], new Color(0.3f, 0.1f, 0.05f), false);
        }

        void SpawnMagmaVeins(GameManager gm)
        {
            if (magmaRoot != null) Destroy(magmaRoot.gameObject);
            magmaRoot = new GameObject("VetasDeErupcion").transform;
            var me = gm.PlayerPosition;
            // Four veins, each with up to six placement tries; the break stops after the first
            // valid spot, and a vein whose six tries all fail is not built.
            for (int i = 0; i < 4; i++)                              // hasta 4 vetas de magma próximas (no se borran al terminar)
                for (int t = 0; t < 6; t++)
                {
                    // A random direction scaled to 25–70 m, so veins fall in a ring around the
                    // player.
                    var off = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(25f, 70f);
                    var p = me + new Vector3(off.x, 0f, off.y);
                    if (gm.IsInTown(p, 20f)) continue;
                    p.y = gm.GroundHeight(p);
                    // Points below water level + 0.5 are rejected.
                    if (p.y < gm.World.waterLevel + 0.5f) continue;
                    WorldGenerator.BuildOre(magmaRoot, p, 1, rng, null);
                    break;
                }
        }

        // ---------- Meteoritos: impactos alrededor ----------
        void UpdateMeteors(GameManager gm, float dt)
        {
            // spawned is incremented before placement, so a wave whose eight tries all fail still
            // counts toward the 7.
            if (spawned >= 7) return;
            spawnT -= dt;
            if (spawnT > 0f) return;
            // Starting 2 s in and spaced 6–10 s apart, the seventh wave starts at 38–62 s, inside
            // the 75 s shower.
            spawnT = UnityEngine.Random.Range(6f, 10f);
            spawned++;
            var me = gm.PlayerPosition;
            for (int tries = 0; tries < 8; tries++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                var p = me + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * UnityEngine.Random.Range(35f, 130f);
                // Clamping to ±510 can pull a far point closer than 35 m.
                p.x = Mathf.Clamp(p.x, -510f, 510f); p.z = Mathf.Clamp(p.z, -510f, 510f);
                if (gm.IsInTown(p, 20f)) continue;
                p.y = gm.GroundHeight(p);
                if (p.y < gm.World.waterLevel + 0.5f) continue;
                var warn = Shapes.Make(PrimitiveType.Cylinder, fx, p + Vector3.up * 0.15f,
                    new Vector3(16f, 0.05f, 16f), Mats.Glow(Colors[2], 2f));
                // Lands after 2.6 s with radius 8; damage is 60 + 8 × level, e.g. 140 at level 10.
                SpawnImpact(warn.transform, p, 2.6f, 8f, 60f + 8f * PlayerLevel(gm),
                    new Color(0.8f, 0.9f, 1f), new Color(0.25f, 0.25f, 0.3f), true);
                break;
            }
        }

        // Un pequeño temporizador por impacto, hecho con un MonoBehaviour ligero.
        void SpawnImpact(Transform warn, Vector3 p, float delay, float radius, float damage, Color a, Color b, bool meteor)
        {
            // The timer lives on the warning disc, so it rescales the disc and is destroyed
            // together with fx.
            var t = warn.gameObject.AddComponent<WeatherImpact>();
            t.Init(this, p, delay, radius, damage, a, b, meteor);
        }

        /// <summary>
        /// Gathers the deployed beast, the companions and every spawner beast, including the
        /// player's own. Each one whose horizontal distance is within radius plus its own Radius
        /// takes full damage. With radius 8 and a beast radius of 2, anything within 10 m is hit.
        /// </summary>
        internal void OnImpact(Vector3 p, float radius, float damage, bool meteor)
        {
            var gm = GameManager.Instance;
            if (gm == null) return;
            // daño a bestias cercanas (la tuya, compañeras, salvajes del entorno)
            var targets = new List<BeastController>();
            if (gm.Deployed != null) targets.Add(gm.Deployed);
            foreach (var c in gm.Companions) if (c != null) targets.Add(c);
            if (gm.Spawner != null) foreach (var w in gm.Spawner.All()) targets.Add(w);
            foreach (var bc in targets)
            {
                if (bc == null || !bc.IsAlive) continue;
                var d = bc.transform.position - p; d.y = 0f;
                if (d.magnitude > radius + bc.Radius) continue;
                bc.TakeDamage(damage, bc.transform.position + Vector3.up, this);
            }
            // cráter + fragmento (solo meteoros)
            if (meteor) SpawnShard(p);
        }

        void SpawnShard(Vector3 p)
        {
            // The shard root floats 1.2 m above the impact point.
            var go = new GameObject("FragmentoEstelar"); var t = go.transform; t.position = p + Vector3.up * 1.2f;
            var mat = Mats.Glow(new Color(0.75f, 0.85f, 1f), 3.5f);
            // Modelo de gema; respaldo: dos cristales primitivos sobre un cráter oscuro.
            if (MeshyWorld.PutGlow(t, "e_fragmento_estelar", MeshyWorld.Fit.Footprint,
                    new Bounds(new Vector3(0f, 0.3f, 0f), new Vector3(6f, 3f, 6f)), Color.white, 1f,
                    (p.x * 31f + p.z * 17f) % 360f, 1f) == null)
            {
                Shapes.Make(PrimitiveType.Cube, t, Vector3.zero, new Vector3(0.9f, 1.8f, 0.9f), mat, Quaternion.Euler(0f, 45f, 25f));
                Shapes.Make(PrimitiveType.Cube, t, new Vector3(0.6f, -0.3f, 0.2f), new Vector3(0.5f, 1.1f, 0.5f), mat, Quaternion.Euler(10f, 20f, -30f));
                Shapes.Make(PrimitiveType.Cylinder, t, new Vector3(0f, -1.1f, 0f), new Vector3(9f, 0.05f, 9f),
                    Mats.Solid(new Color(0.15f, 0.13f, 0.12f), 0f, 0.1f));
            }
            // Each shard expires 300 s after it appears.
            shards.Add(t); shardExpire.Add(Time.time + 300f);
        }

        void UpdateShards(GameManager gm)
        {
            // Iterating backwards keeps RemoveAt from skipping the next element.
            for (int i = shards.Count - 1; i >= 0; i--)
            {
                var t = shards[i];
                // Shards that were destroyed elsewhere or have expired leave both lists.
                if (t == null || Time.time > shardExpire[i]) { if (t != null) Destroy(t.gameObject); shards.RemoveAt(i); shardExpire.RemoveAt(i); continue; }
                // Spins the first child, which is the model or, in the fallback, the first
                // crystal.
                if (t.childCount > 0) t.GetChild(0).Rotate(0f, 90f * Time.deltaTime, 0f);
                // recoger: tu bestia pilotada cerca
                if (gm.Deployed != null && gm.Piloting)
                {
                    var d = gm.Deployed.transform.position - t.position; d.y = 0f;
                    // Collection requires piloting the deployed beast and being within its Radius
                    // + 5 m horizontally.
                    if (d.magnitude <= gm.Deployed.Radius + 5f) { Collect(gm, t.position); Destroy(t.gameObject); shards.RemoveAt(i); shardExpire.RemoveAt(i); }
                }
            }
        }

        void Collect(GameManager gm, Vector3 at)
        {
            var p = gm.Profile;
            p.starShards++;
            // The base passed to Econ.Cr grows with level: 300 at level 10.
            int cr = Econ.Cr(150 + 15 * PlayerLevel(gm)); p.credits += cr;
            p.fragments++;
            // Random.Range with ints excludes the upper bound, so m covers every material index;
            // it grants 2 units.
            int m = UnityEngine.Random.Range(0, BiomeMats.Count); gm.AddBiomeMat(m, 2, L.T("fragmento estelar"));
            string msg = L.T("Fragmento estelar: +") + cr + L.T(" créditos, +1 fragmento y ") + BiomeMats.Short[m];
            // 5% chance of an extra ancient core.
            if (UnityEngine.Random.value < 0.05f) { p.ancientCores++; msg += L.T(" ¡y un NÚCLEO ANTIGUO dentro!"); }
            gm.Toast(msg, 4f);
            Effects.Ring(at, 8f, new Color(0.75f, 0.85f, 1f), 16);
            Sfx.Play2D(Sfx.Coin, 1f);
        }

        /// <summary>
        /// Falls back to 5 when the profile or its active beast is missing.
        /// </summary>
        static int PlayerLevel(GameManager gm)
            => gm.Profile?.ActiveBeast != null ? gm.ThreatLevel : 5;   // aprox. nivel del jugador para escalar el daño

        // ---------- Aurora ----------
        void BuildAurora()
        {
            bands.Clear();
            // Seven curtains shade from green to blue (i / 6 runs 0 to 1), with heights from 14 to
            // 26.
            for (int i = 0; i < 7; i++)
            {
                var c = Color.Lerp(new Color(0.3f, 1f, 0.6f), new Color(0.5f, 0.6f, 1f), i / 6f);
                var b = Shapes.Make(PrimitiveType.Cube, fx, Vector3.zero, new Vector3(260f, 14f + i * 2f, 1.5f), Mats.Glow(c, 1.6f)).transform;
                bands.Add(b);
            }
        }
        /// <summary>
        /// Curtains are repositioned relative to the player every frame, so they follow the player.
        /// Each sits 150 + 9i up and 120 + 22i ahead on z, swaying ±30 m on x with phases 0.7
        /// apart.
        /// </summary>
        void UpdateAurora(GameManager gm)
        {
            var me = gm.PlayerPosition;
            for (int i = 0; i < bands.Count; i++)
            {
                if (bands[i] == null) continue;
                float a = Time.time * 0.25f + i * 0.7f;
                bands[i].position = me + new Vector3(Mathf.Sin(a) * 30f, 150f + i * 9f, 120f + i * 22f);
                bands[i].rotation = Quaternion.Euler(Mathf.Sin(a * 1.3f) * 12f, Mathf.Sin(a * 0.7f) * 20f, Mathf.Sin(a) * 8f);
            }
        }

        /// <summary>
        /// Finds the nearest live shard by squared distance. It returns true only if one lies
        /// within 10,000 m (1e8 squared); otherwise pos stays at zero.
        /// </summary>
        public bool TryGetMarker(GameManager gm, out Vector3 pos)
        {
            pos = Vector3.zero;
            float best = 1e9f;
            var me = gm.PlayerPosition;
            foreach (var t in shards) { if (t == null) continue; var q = (t.position - me).sqrMagnitude; if (q < best) { best = q; pos = t.position; } }
            return best < 1e8f;
        }

        public string Banner()
        {
            if (!Active) return null;
            string[] e = { L.T("esquiva los círculos naranjas"), L.T("+50% XP · +3% doma"), L.T("recoge los fragmentos estelares") };
            // CeilToInt rounds the seconds up, so 0.2 s left shows as 1 s.
            return UIKit.Col(Names[(int)Current], Colors[(int)Current]) + "   " +
                   UIKit.Col(Mathf.CeilToInt(left) + " s · " + e[(int)Current], Color.gray);
        }
    }

    // Aviso de peligro de un impacto de meteoro/minas: la zona pulsa mientras cae la bola; al llegar, estalla y hace daño.
    public class WeatherImpact : MonoBehaviour
    {
        ExtremeWeather owner; Vector3 point; float delay, t, radius, damage; Color ca, cb; bool meteor; Transform rock;
        /// <summary>
        /// Must be called right after AddComponent. The sphere is created without a parent, so
        /// OnDestroy has to remove it.
        /// </summary>
        public void Init(ExtremeWeather o, Vector3 p, float d, float r, float dmg, Color a, Color b, bool isMeteor)
        {
            owner = o; point = p; delay = d; radius = r; damage = dmg; ca = a; cb = b; meteor = isMeteor;
            // bola ardiente cayendo
            rock = Shapes.Make(PrimitiveType.Sphere, null, p + Vector3.up * 120f, Vector3.one * (isMeteor ? 3f : 1.6f),
                Mats.Glow(a, 4f)).transform;
        }
        void Update()
        {
            t += Time.deltaTime;
            // Fall progress from 0 to 1 over delay.
            float k = Mathf.Clamp01(t / delay);
            if (rock != null)
                rock.position = Vector3.Lerp(point + Vector3.up * 120f + Vector3.right * (meteor ? 60f : 0f),
                                              point, k * k);
            // ±6% pulse on the disc.
            float pulse = 1f + Mathf.Sin(t * 14f) * 0.06f;
            // Overrides the disc's creation scale, so its diameter always matches the damage
            // radius (radius 6 gives 12).
            transform.localScale = new Vector3(radius * 2f * pulse, 0.05f, radius * 2f * pulse);
            if (t < delay) return;
            if (rock != null) Destroy(rock.gameObject);
            Effects.Explosion(point + Vector3.up, (meteor ? 1.6f : 1f), ca, cb);
            Sfx.PlayAt(Sfx.Hit, point, 1f, 0.08f);
            // The owner may already be gone, in which case no damage is dealt.
            if (owner != null) owner.OnImpact(point, radius, damage, meteor);
            Destroy(gameObject);
        }
        /// <summary>
        /// Removes the falling sphere if the disc is destroyed before landing, e.g. when End
        /// destroys fx.
        /// </summary>
        void OnDestroy() { if (rock != null) Destroy(rock.gameObject); }
    }

    // Aparatos útiles del operador (especie de pulsera): escáner, trampa de doma y torreta portátil.
    // Se compran en el hangar; las existentes se guardan en el perfil. Teclas Z / X / V (cooldowns largos).
    public class GadgetSystem : MonoBehaviour
    {
        /// <summary>
        /// All gadget arrays are indexed 0 scanner, 1 trap, 2 turret.
        /// </summary>
        public const int Count = 3;
        public static readonly string[] Names = { L.T("Escáner"), L.T("Trampa de doma"), L.T("Torreta portátil") };
        public static readonly string[] Keys = { "Z", "X", "V" };
        public static readonly string[] Desc =
        {
            L.T("Durante 25 s ves todas las bestias a 250 m (nivel y rasgo) y las vetas a 300 m en el minimapa."),
            L.T("Lanza una trampa donde apuntas: 20 s, las bestias dentro van 50% más lentas y domarlas ahí es +10% más fácil."),
            L.T("Pone una torreta junto a ti que dispara 25 s a las salvajes a 40 m. Su daño crece con el nivel de tu bestia.")
        };
        /// <summary>
        /// Base cooldowns in seconds, scaled by the commander multiplier on each use.
        /// </summary>
        public static readonly float[] Cooldowns = { 60f, 90f, 120f };
        public static readonly int[] PriceCredits = { 800, 1500, 2500 };
        public static readonly int[] PriceFragments = { 0, 5, 10 };

        public static GadgetSystem Instance { get; private set; }
        static void ResetStatics() => Instance = null;
        public static bool Scanning => Instance != null && Time.time < Instance.ScanUntil;

        /// <summary>
        /// Time at which each gadget can be used again; starting at 0 makes all three ready.
        /// </summary>
        readonly float[] ready = new float[Count];
        /// <summary>
        /// Starts at -1, so Scanning is false until the first scan.
        /// </summary>
        public float ScanUntil { get; private set; } = -1f;
        readonly List<TrapZone> traps = new List<TrapZone>();

        void Awake() => Instance = this;

        public static bool AnyOwned(PlayerProfile p) => Owned(p, 0) || Owned(p, 1) || Owned(p, 2);
        /// <summary>
        /// A missing profile or gadgets array, or an index past its end, counts as not owned.
        /// </summary>
        public static bool Owned(PlayerProfile p, int i) => p != null && p.gadgets != null && i < p.gadgets.Length && p.gadgets[i];
        public float CooldownLeft(int i) => Mathf.Max(0f, ready[i] - Time.time);

        /// <summary>
        /// True if any live trap contains the point horizontally.
        /// </summary>
        public static bool InTrap(Vector3 p)
        {
            if (Instance == null) return false;
            foreach (var t in Instance.traps) if (t != null && t.Contains(p)) return true;
            return false;
        }

        void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.Profile == null || gm.InTitle || gm.HangarOpen || gm.DialogOpen || OptionsUI.IsOpen) return;
            // Drops traps that have already destroyed themselves.
            traps.RemoveAll(t => t == null);
            // Each key is checked on its own, so several gadgets can fire in the same frame.
            if (GInput.Down(GKey.Gadget1)) Use(gm, 0);
            if (GInput.Down(GKey.Gadget2)) Use(gm, 1);
            if (GInput.Down(GKey.Gadget3)) Use(gm, 2);
        }

        void Use(GameManager gm, int i)
        {
            // The solo trial is checked first, so no cooldown is spent there.
            if (TowerSystem.SoloTrial)
            {
                gm.Toast(L.T("En la prueba del Despertar tu bestia va sola: sin aparatos ni torretas."), 3f);
                return;
            }
            if (!Owned(gm.Profile, i)) { gm.Toast(Names[i] + L.T(": todavía no lo tienes. Cómpralo en el hangar → Pueblo."), 3f); return; }
            if (Time.time < ready[i]) { gm.Toast(Names[i] + L.T(" se está recargando (") + Mathf.CeilToInt(ready[i] - Time.time) + " s).", 2f); return; }
            var p = gm.Profile;
            // The cooldown starts before the effect: a 90 s trap with a 0.8 multiplier waits 72 s.
            ready[i] = Time.time + Cooldowns[i] * Commander.GadgetCooldownMult(p);
            Sfx.Play2D(Sfx.Click, 1f);
            Guilds.Track(gm, Guilds.Task.Gadget, 1);
            switch (i)
            {
                case 0:
                    float dur = 25f + Commander.ScanExtra(p);           // más duración que la base
                    ScanUntil = Time.time + dur;
                    Effects.Ring(gm.PlayerPosition, 30f, new Color(0.3f, 0.9f, 1f), 36);
                    gm.Toast(L.T("Escáner activo: ") + Mathf.RoundToInt(dur) + " s.", 3f);
                    break;
                case 1:
                {
                    // Aims from the piloted beast if there is one, otherwise from the pilot;
                    // without a camera the trap lands at the player.
                    Vector3 aim = gm.Cam != null ? gm.Cam.GetAimPoint(gm.Piloting && gm.Deployed != null ? gm.Deployed.transform : gm.Pilot.transform, 60f) : gm.PlayerPosition;
                    // A point 100 m away is pulled back to 60 m along the same direction.
                    if ((aim - gm.PlayerPosition).sqrMagnitude > 60f * 60f) aim = gm.PlayerPosition + (aim - gm.PlayerPosition).normalized * 60f;
                    aim.y = gm.GroundHeight(aim);
                    var go = new GameObject("TrampaDoma"); go.transform.position = aim;
                    // life is set before Start runs, so Start's end time uses the extended value.
                    var tz = go.AddComponent<TrapZone>(); tz.life = TrapZone.Life + Commander.TrapExtra(p);
                    // Registered so that InTrap sees it.
                    traps.Add(tz);
                    gm.Toast(L.T("Trampa de doma colocada (") + Mathf.RoundToInt(tz.life) + " s).", 3f);
                    break;
                }
                case 2:
                {
                    var bd = gm.Profile.ActiveBeast;
                    int n = Commander.Has(p, "mc_doble") ? 2 : 1;      // con "mc_doble": dos torretas
                    float life = Commander.TurretLife(p);
                    for (int k = 0; k < n; k++)
                    {
                        Vector3 side = gm.Cam != null ? gm.Cam.transform.right : Vector3.right;
                        // The first turret goes 5 m to the camera's right, the second 5 m to its
                        // left.
                        var pos = gm.PlayerPosition + side * (k == 0 ? 5f : -5f);
                        pos.y = gm.GroundHeight(pos);
                        var go = new GameObject("TorretaPortatil"); go.transform.position = pos;
                        var turret = go.AddComponent<PortableTurret>();
                        // Level 1 is used when there is no active beast.
                        turret.Init(bd != null ? bd.level : 1, Commander.TurretDamageMult(p), life);
                    }
                    gm.Toast((n == 2 ? L.T("Dos torretas desplegadas") : L.T("Torreta desplegada")) + " (" + Mathf.RoundToInt(life) + " s).", 3f);
                    break;
                }
            }
        }

        /// <summary>
        /// Lists only owned gadgets: grey with whole seconds while recharging, green when ready;
        /// empty if none are owned.
        /// </summary>
        public string HudText(PlayerProfile p)
        {
            string s = "";
            for (int i = 0; i < Count; i++)
                if (Owned(p, i))
                {
                    float cd = CooldownLeft(i);
                    s += "<b>" + Keys[i] + "</b> " + (cd > 0f ? UIKit.Col(Names[i] + " " + Mathf.CeilToInt(cd) + "s", Color.gray)
                                                              : UIKit.Col(Names[i], new Color(0.5f, 1f, 0.6f))) + "   ";
                }
            return s;
        }
    }

    // Zona de trampa de doma: las bestias salvajes dentro van más lentas (slow) y, al acercarte para domarlas, cuesta menos.
    // La lentitud se reaplica mientras dura; al caducar se destruye.
    public class TrapZone : MonoBehaviour
    {
        /// <summary>
        /// Defaults to Life but may be overwritten before Start reads it.
        /// </summary>
        public float life = Life;
        public const float Radius = 9f;
        public const float Life = 20f;
        /// <summary>
        /// Fixed in Start; changing life afterwards has no effect.
        /// </summary>
        float end;
        Transform ring;
        void Start()
        {
            end = Time.time + life;
            ring = new GameObject("Anillo").transform; ring.SetParent(transform, false);
            var mat = Glows.Pulse(Mats.Glow(new Color(1f, 0.85f, 0.2f), 2.2f), 0.8f, 0.55f);
            // Sixteen posts spaced 22.5° apart, each turned to follow the circle of radius 9.
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI * 2f / 16f;
                Shapes.Make(PrimitiveType.Cube, ring, new Vector3(Mathf.Sin(a) * Radius, 0.3f, Mathf.Cos(a) * Radius),
                    new Vector3(0.35f, 0.6f, 1.6f), mat, Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f));
            }
            var pedestal = Shapes.Make(PrimitiveType.Cylinder, transform, new Vector3(0f, 0.4f, 0f), new Vector3(1.2f, 0.4f, 1.2f),
                Mats.Solid(new Color(0.2f, 0.2f, 0.22f), 0.6f, 0.5f));
            var core = Shapes.Make(PrimitiveType.Sphere, transform, new Vector3(0f, 0.95f, 0f), Vector3.one * 0.5f, mat);
            // Modelo de la trampa; si carga, oculta el pedestal y recoloca el núcleo.
            if (MeshyWorld.Put(transform, "e_trampa", MeshyWorld.Fit.Footprint,
                    new Bounds(new Vector3(0f, 0.45f, 0f), new Vector3(2.2f, 0.9f, 2.2f)), 0f, 1f) != null)
            {
                MeshyWorld.Hide(pedestal);
                core.transform.localPosition = new Vector3(0f, 0.55f, 0f); core.transform.localScale = Vector3.one * 0.6f;
            }
        }
        /// <summary>
        /// Horizontal test only, inclusive at exactly 9 m.
        /// </summary>
        public bool Contains(Vector3 p)
        {
            var d = p - transform.position; d.y = 0f;
            return d.sqrMagnitude <= Radius * Radius;
        }
        void Update()
        {
            if (ring != null) ring.Rotate(0f, 40f * Time.deltaTime, 0f);
            var gm = GameManager.Instance;
            if (gm != null && gm.Spawner != null)
                foreach (var bc in gm.Spawner.All())
                    if (bc != null && bc.IsAlive && !bc.titan && Contains(bc.transform.position)) bc.slowT = 0.25f; // mantiene la lentitud mientras esté dentro
            if (Time.time >= end) Destroy(gameObject);
        }
    }
}
