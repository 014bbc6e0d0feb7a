/*
 * Runs three world features off the GameManager singleton, plus a plain data class. PortableTurret
 * aims at the nearest living beast from the spawner and fires projectiles at it until its lifetime
 * runs out. HuntZones waits until the world, profile and spawner exist, then places ten zones.
 * Once a second it checks the player's position to announce zone entry, clear distant zones and
 * queue pack and alpha spawns; the queue yields at most one successful spawn per frame, and OnKill
 * adds bonus rewards for beasts from a zone. LakeTreasures picks deep-water spots once, shows
 * their buoys only while they are ready, and pays out when a swimming piloted beast comes close,
 * storing cooldowns through Cooldowns. LegendaryDef only holds data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Torreta portátil: dispara a la bestia viva más cercana (hasta 40 m)
    /// hasta que se agota su tiempo.</summary>
    public class PortableTurret : MonoBehaviour
    {
        /// <summary>
        /// end is an absolute Time.time deadline. fireT counts down to the next shot and starts at
        /// 0, so the turret fires on the first frame it has a target.
        /// </summary>
        float end, fireT, damage;
        Transform head, spin;
        PartDef weapon;

        public void Init(int level, float damageMult = 1f, float life = 25f)
        {
            // Damage grows linearly with level; for example, level 10 with multiplier 1 gives (16
            // + 40) × 1 = 56.
            damage = (16f + 4 * level) * damageMult;
            end = Time.time + life;
            // Level 12 and up asks for w_pulse_3, lower levels for w_pulse_2, and a missing entry
            // falls back to w_pulse_1. If weapon is still null, Update keeps aiming logic out and
            // never fires.
            weapon = Catalog.GetPart(level >= 12 ? "w_pulse_3" : "w_pulse_2") ?? Catalog.GetPart("w_pulse_1");
            Material dark = Mats.Solid(new Color(0.2f, 0.22f, 0.25f), 0.7f, 0.5f);
            GameObject baseGo = Shapes.Make(PrimitiveType.Cylinder, transform, new Vector3(0, 0.5f, 0), new Vector3(1.4f, 0.5f, 1.4f), dark);
            head = Shapes.Pivot("Cabezal", transform, new Vector3(0, 1.3f, 0));
            GameObject headGo = Shapes.Make(PrimitiveType.Cube, head, Vector3.zero, new Vector3(0.9f, 0.6f, 0.9f), dark);
            GameObject barrel = Shapes.Make(PrimitiveType.Cube, head, new Vector3(0, 0, 0.8f), new Vector3(0.25f, 0.25f, 1.2f), Mats.Glow(new Color(0.3f, 0.85f, 1f), 2.5f));
            // This pivot sits at the turret root and is used only when a model is placed into it
            // below.
            Transform pivot = Shapes.Pivot("Giro3D", transform, Vector3.zero);
            // Si hay modelo 3D de torreta, se ve ese y se ocultan las piezas básicas.
            if (MeshyWorld.Put(pivot, "d_torreta", MeshyWorld.Fit.Height, new Bounds(new Vector3(0, .9f, 0), new Vector3(2.2f, 1.8f, 2.2f))) != null)
            {
                // spin is set only in the model case; Update copies the head's yaw onto it each
                // frame.
                spin = pivot; // el modelo gira con el cabezal
                MeshyWorld.Hide(baseGo);
                MeshyWorld.Hide(headGo);
                MeshyWorld.Hide(barrel);
            }
        }

        void Update()
        {
            GameManager gm = GameManager.Instance;
            // The turret removes itself with a spark when its time is up or the GameManager is
            // gone.
            if (Time.time >= end || gm == null)
            {
                Effects.Spark(transform.position + Vector3.up, Color.white, 1.5f, 0.2f);
                Destroy(gameObject);
                return;
            }
            if (gm.Spawner == null || weapon == null) return;
            BeastController target = null;
            // best starts at 40² in squared distance, so only beasts strictly closer than 40 m
            // qualify, and no square roots are needed.
            float best = 40f * 40f;
            foreach (BeastController b in gm.Spawner.All())
            {
                if (b == null || !b.IsAlive) continue;
                float d = (b.transform.position - transform.position).sqrMagnitude;
                if (d < best) { best = d; target = b; }
            }
            if (target == null) return;
            Vector3 aim = target.transform.position + Vector3.up * target.AimHeight;
            Vector3 dir = aim - head.position;
            // The head turns gradually at a rate of 10 × deltaTime. A near-zero direction is
            // skipped because LookRotation needs a usable vector.
            if (dir.sqrMagnitude > 0.01f) head.rotation = Quaternion.Slerp(head.rotation, Quaternion.LookRotation(dir), Time.deltaTime * 10f);
            // Only yaw is copied, so the model stays upright while the head may pitch.
            if (spin != null) spin.rotation = Quaternion.Euler(0, head.eulerAngles.y, 0);

            fireT -= Time.deltaTime;
            if (fireT > 0) return;
            // After a shot the timer resets to 0.45 s, which is roughly 2.2 shots per second.
            fireT = 0.45f;
            // The shot is credited to the deployed beast when there is one, and otherwise to the
            // pilot.
            object owner = gm.Deployed != null ? (object)gm.Deployed : gm.Pilot;
            // The direction is recomputed from the muzzle to the aim point, so shots head for the
            // target even while the head is still turning.
            Vector3 muzzle = head.position + head.forward * 1.4f;
            Projectile.Fire(muzzle, (aim - muzzle).normalized, weapon, damage, Team.Player, owner, null);
            Sfx.Shot(weapon.weaponType, muzzle, true);
        }
    }

    /// <summary>Zonas de caza: diez áreas con nombre según su bioma, cada una con su banda de nivel,
    /// su manada salvaje y un alfa que vuelve a los 5 minutos de caer. Cazar dentro da créditos extra.</summary>
    public class HuntZones : MonoBehaviour
    {
        /// <summary>
        /// Zone membership tests compare horizontal (XZ) distance against this radius.
        /// </summary>
        public const float Radius = 70f;
        public const float AlphaRespawn = 300f; // 5 min

        /// <summary>
        /// Holds one zone's level band [min, max], its centre and biome, its live alpha and pack,
        /// and alphaReady, the Time.time after which an alpha may appear. alphaReady starts at 0,
        /// so the first alpha is available at once.
        /// </summary>
        public class Zone
        {
            public string name;
            public int min, max;
            public Vector3 center;
            public Biome biome;
            public BeastController alpha;
            public float alphaReady;
            public readonly List<BeastController> pack = new List<BeastController>();
        }

        /// <summary>
        /// A queued spawn request for a zone: an alpha when alpha is true, otherwise a pack member.
        /// </summary>
        struct Pending { public Zone zone; public bool alpha; }

        /// <summary>
        /// Only the length (ten zones) and the banner colour ramp use this array; displayed names
        /// come from BiomeZoneNames.
        /// </summary>
        static readonly string[] ZoneNames = { L.T("Prado de los Cachorros"), L.T("Colinas Oxidadas"), L.T("Bosque de Engranajes"), L.T("Cañón del Eco"), L.T("Dunas Chirriantes"), L.T("Llanura de Pistones"), L.T("Campo de Escoria"), L.T("Glaciar Roto"), L.T("Fosa de Chispas"), L.T("Trono de Hierro") };
        /// <summary>
        /// Rows are indexed by the biome as an int, clamped to 0..3, and each row's five names are
        /// handed out in turn.
        /// </summary>
        static readonly string[][] BiomeZoneNames =
        {
            new[] { L.T("Prado de los Cachorros"), L.T("Colinas Oxidadas"), L.T("Llanura de Pistones"), L.T("Valle de Tuercas"), L.T("Pastizal de Bielas") },
            new[] { L.T("Cañón del Eco"), L.T("Dunas Chirriantes"), L.T("Fosa de Chispas"), L.T("Mesa de Cobre"), L.T("Arenal de Rodamientos") },
            new[] { L.T("Campo de Escoria"), L.T("Trono de Hierro"), L.T("Grieta Ardiente"), L.T("Caldera Roja"), L.T("Forja Abandonada") },
            new[] { L.T("Glaciar Roto"), L.T("Bosque Escarchado"), L.T("Páramo Helado"), L.T("Cumbre de Escarcha"), L.T("Lago de Hielo Gris") },
        };
        /// <summary>
        /// Row k is the level band of zone k; the last two bands share level 28.
        /// </summary>
        static readonly int[,] Bands = { { 2, 4 }, { 5, 7 }, { 8, 10 }, { 11, 13 }, { 14, 16 }, { 17, 19 }, { 20, 22 }, { 23, 25 }, { 26, 28 }, { 28, 30 } };

        public static HuntZones Instance { get; private set; }
        public Zone Current { get; private set; }
        public readonly List<Zone> Zones = new List<Zone>();
        /// <summary>
        /// Counts the names handed out per biome. The modulo in Build wraps, so a sixth zone in one
        /// biome reuses that row's first name.
        /// </summary>
        readonly int[] usedNames = new int[4];
        readonly List<Pending> queue = new List<Pending>();
        bool built;
        /// <summary>
        /// Starts at 1, so the first Review runs one second after play begins.
        /// </summary>
        float tick = 1f;

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// For a zone with levels 8–10, level 5 (below 6) gives red, level 14 (above 13) gives
        /// grey, and levels 6 through 13 give green.
        /// </summary>
        public static Color BandColor(Zone z, int myLevel)
        {
            if (myLevel < z.min - 2) return new Color(1f, 0.35f, 0.3f);
            if (myLevel > z.max + 3) return new Color(0.6f, 0.6f, 0.6f);
            return new Color(0.4f, 1f, 0.45f);
        }

        /// <summary>
        /// Tests horizontal distance only, with a strict comparison; margin widens every zone's
        /// radius equally.
        /// </summary>
        public static bool InAnyZone(Vector3 p, float margin = 0f)
        {
            if (Instance == null) return false;
            foreach (Zone z in Instance.Zones)
            {
                float dx = p.x - z.center.x, dz = p.z - z.center.z;
                if (dx * dx + dz * dz < (Radius + margin) * (Radius + margin)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first zone in Zones order whose radius contains p, or null if none does.
        /// </summary>
        public static Zone ZoneAt(Vector3 p)
        {
            if (Instance == null) return null;
            foreach (Zone z in Instance.Zones)
            {
                float dx = p.x - z.center.x, dz = p.z - z.center.z;
                if (dx * dx + dz * dz < Radius * Radius) return z;
            }
            return null;
        }

        /// <summary>
        /// Each zone k tries up to 36 candidates around the town centre. The angle steps by the
        /// golden angle per zone plus 23° per try, and the radius is 150 + 36k plus 25 m for every
        /// 12 tries. For k = 2, try 13 gives r = 222 + 25 = 247. If no candidate passes Valid, the
        /// last one tried is kept.
        /// </summary>
        void Build(GameManager gm)
        {
            built = true;
            WorldInfo w = gm.World;
            for (int k = 0; k < ZoneNames.Length; k++)
            {
                float baseR = 150f + k * 36f;
                Vector3 c = Vector3.zero;
                bool ok = false;
                for (int t = 0; t < 36 && !ok; t++)
                {
                    float ang = (k * 137.5f + t * 23f) * Mathf.Deg2Rad;
                    float r = baseR + t / 12 * 25f;
                    c = w.townCenter + new Vector3(Mathf.Sin(ang) * r, 0, Mathf.Cos(ang) * r);
                    // Keeps centres inside ±500 on X and Z.
                    c.x = Mathf.Clamp(c.x, -500f, 500f);
                    c.z = Mathf.Clamp(c.z, -500f, 500f);
                    ok = Valid(gm, c);
                }
                c.y = gm.GroundHeight(c);
                Zone z = new Zone { min = Bands[k, 0], max = Bands[k, 1], center = c };
                z.biome = WorldGenerator.BiomeAt(c, out float blend);
                // Clamping keeps any biome value inside the four name rows.
                int bi = Mathf.Clamp((int)z.biome, 0, BiomeZoneNames.Length - 1);
                z.name = BiomeZoneNames[bi][usedNames[bi]++ % BiomeZoneNames[bi].Length];
                Zones.Add(z);
                BuildBanner(gm, z, k);
            }
        }

        /// <summary>
        /// Rejects a point that is inside the town with a 90 m margin or sits on low ground. It
        /// also rejects a point where any of four points 42 m north, east, south or west lies at
        /// water level, or one close to ruins, camps, the crater or an already placed zone. Zones
        /// holds only zones built so far.
        /// </summary>
        bool Valid(GameManager gm, Vector3 p)
        {
            WorldInfo w = gm.World;
            if (gm.IsInTown(p, 90f)) return false;
            if (gm.GroundHeight(p) < w.waterLevel + 1f) return false;
            for (int k = 0; k < 4; k++)
            {
                Vector3 edge = p + Quaternion.Euler(0, k * 90f, 0) * Vector3.forward * 42f;
                if (gm.GroundHeight(edge) < w.waterLevel + 0.5f) return false;
            }
            foreach (Vector3 r in w.ruins) if (Flat(p, r) < 120f) return false;
            foreach (Vector3 c in w.camps) if (Flat(p, c) < 110f) return false;
            if (Flat(p, w.crater) < 130f) return false;
            foreach (Zone z in Zones) if (Flat(p, z.center) < 160f) return false;
            return true;
        }

        static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0; b.y = 0;
            return Vector3.Distance(a, b);
        }

        void BuildBanner(GameManager gm, Zone z, int k)
        {
            Transform root = new GameObject("ZonaCaza_" + k).transform;
            root.position = z.center;
            // k / 9 runs from 0 to 1, so zone 0 is green, zone 9 is red, and zone 3 sits one third
            // of the way between.
            float t = (float)k / (ZoneNames.Length - 1);
            Color col = Color.Lerp(new Color(0.35f, 1f, 0.45f), new Color(1f, 0.25f, 0.25f), t);
            Material metal = Mats.Solid(new Color(0.3f, 0.3f, 0.32f), 0.6f, 0.4f);
            Material glow = Mats.Glow(col, 2.5f);
            GameObject plinth = Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0, 0.2f, 0), new Vector3(4f, 0.2f, 4f), metal);
            GameObject mast = Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0, 5f, 0), new Vector3(0.35f, 5f, 0.35f), metal, null, true);
            // When the mast model is placed, the primitive plinth and mast are hidden. The glowing
            // top sphere is always kept.
            if (MeshyWorld.Put(root, "e_mastil", MeshyWorld.Fit.Height, new Bounds(new Vector3(0, 5f, 0), new Vector3(3f, 10f, 3f))) != null)
            {
                MeshyWorld.Hide(plinth);
                MeshyWorld.Hide(mast);
            }
            GameObject flag = Shapes.Make(PrimitiveType.Cube, root, new Vector3(1.4f, 8.2f, 0), new Vector3(2.6f, 1.6f, 0.08f), glow);
            if (MeshyWorld.PutGlow(root, "e_estandarte", MeshyWorld.Fit.Height, new Bounds(new Vector3(0, 7.1f, 0.26f), new Vector3(1.9f, 3f, 0.3f)), col, 0.55f) != null)
                MeshyWorld.Hide(flag);
            Shapes.Make(PrimitiveType.Sphere, root, new Vector3(0, 10.2f, 0), Vector3.one * 0.6f, glow);
        }

        void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null || gm.Profile == null || gm.Spawner == null) return;
            // Building happens on the first frame the dependencies exist, even on the title
            // screen; reviews and spawning wait for gameplay.
            if (!built) Build(gm);
            if (gm.InTitle) return;
            tick -= Time.deltaTime;
            if (tick <= 0f) { tick = 1f; Review(gm); }
            SpawnQueued(gm);
        }

        /// <summary>
        /// Lower Perf.Step values allow six pack members per zone; otherwise the limit is four.
        /// </summary>
        static int PackTarget => Perf.Step < 3 ? 6 : 4;

        void Enqueue(Zone z, bool alpha)
        {
            // Skips duplicates of the same zone and kind, so reviews repeated every second do not
            // stack up requests.
            foreach (Pending q in queue) if (q.zone == z && q.alpha == alpha) return;
            queue.Add(new Pending { zone = z, alpha = alpha });
        }

        // Como mucho una aparición por fotograma.
        void SpawnQueued(GameManager gm)
        {
            if (queue.Count == 0) return;
            if (gm.InArena) { queue.Clear(); return; }
            Vector3 pp = gm.PlayerPosition;
            while (queue.Count > 0)
            {
                Pending job = queue[0];
                queue.RemoveAt(0);
                Zone z = job.zone;
                float d = Flat(pp, z.center);
                if (job.alpha)
                {
                    if ((z.alpha == null || !z.alpha.IsAlive) && Time.time >= z.alphaReady && d < 260f)
                    {
                        BeastController before = z.alpha;
                        SpawnAlpha(gm, z, pp);
                        // Comparing the reference tells whether SpawnAlpha actually produced a new
                        // alpha.
                        if (z.alpha != before) return;
                    }
                }
                else if (d <= 330f && z.pack.Count < PackTarget)
                {
                    int before = z.pack.Count;
                    SpawnMember(gm, z, pp);
                    if (z.pack.Count > before) return;
                }
            }
        }

        /// <summary>
        /// Announces a zone when the player enters it, warning when the beast's level is below min
        /// − 2, the same threshold that makes BandColor red. The level comes from the deployed
        /// beast, else the active beast, else 1. It then prunes dead beasts, despawns zones beyond
        /// 460 m and queues spawns within 330 m. Between those two distances a zone is left
        /// unchanged.
        /// </summary>
        void Review(GameManager gm)
        {
            Vector3 pp = gm.PlayerPosition;
            Zone here = gm.InArena ? null : ZoneAt(pp);
            if (here != Current)
            {
                Current = here;
                if (here != null)
                {
                    BeastData bd = gm.Deployed != null ? gm.Deployed.data : gm.Profile.ActiveBeast;
                    string warn = (bd != null ? bd.level : 1) < here.min - 2 ? L.T("  ¡Peligro: tu bestia es de nivel más bajo!") : "";
                    gm.Toast(L.T("Zona de caza: ") + here.name + L.T(" · Nv ") + here.min + "-" + here.max + warn, 4f);
                }
            }
            if (gm.InArena) { queue.Clear(); return; }
            int target = PackTarget;
            foreach (Zone z in Zones)
            {
                z.pack.RemoveAll(b => b == null || !b.IsAlive);
                float d = Flat(pp, z.center);
                if (d > 460f)
                {
                    // lejos: la zona se despeja
                    foreach (BeastController m in z.pack) if (m != null) Destroy(m.gameObject);
                    z.pack.Clear();
                    // Clearing the reference lets the alpha be queued again when the player
                    // returns; alphaReady is left unchanged here.
                    if (z.alpha != null && z.alpha.IsAlive) { Destroy(z.alpha.gameObject); z.alpha = null; }
                }
                else if (d <= 330f)
                {
                    if (z.pack.Count < target) Enqueue(z, false);
                    if ((z.alpha == null || !z.alpha.IsAlive) && Time.time >= z.alphaReady && d < 260f) Enqueue(z, true);
                }
            }
        }

        /// <summary>
        /// sqrt(random) × 62 spreads points uniformly over a 62 m disc. It makes up to six tries,
        /// rejecting water and anything within 30 m of the player, and sets y to ground height +
        /// 0.5.
        /// </summary>
        bool PointIn(GameManager gm, Zone z, Vector3 player, out Vector3 p)
        {
            for (int t = 0; t < 6; t++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                float r = Mathf.Sqrt(UnityEngine.Random.value) * 62f;
                p = z.center + new Vector3(Mathf.Sin(ang) * r, 0, Mathf.Cos(ang) * r);
                float h = gm.GroundHeight(p);
                if (h < gm.World.waterLevel + 0.5f || Flat(p, player) < 30f) continue;
                p.y = h + 0.5f;
                return true;
            }
            p = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Starts from the common species for the zone's max level. Non-meadow zones add wild-only
        /// ground species of their biome with minLevel ≤ max + 1, and meadow zones add the meadow
        /// species when the Historias feature is on. Ids are de-duplicated, and unknown ids are
        /// dropped.
        /// </summary>
        public static List<SpeciesDef> SpeciesIn(Zone z)
        {
            List<string> ids = new List<string>(WildSpawner.CommonSpecies(z.max));
            if (z.biome != Biome.Pradera)
                foreach (SpeciesDef s in Catalog.Species)
                    if (s.wildOnly && s.biome == (int)z.biome && !s.flyer && !s.swimmer && !s.nightOnly && z.max >= s.minLevel - 1 && !ids.Contains(s.id))
                        ids.Add(s.id);
            if (z.biome == Biome.Pradera && Content.On(Content.Feature.Historias))
            {
                SpeciesDef m = Catalog.MeadowSpecies();
                if (m != null && z.max >= m.minLevel && !ids.Contains(m.id)) ids.Add(m.id);
            }
            List<SpeciesDef> list = new List<SpeciesDef>();
            foreach (string id in ids)
            {
                SpeciesDef s = Catalog.GetSpecies(id);
                if (s != null) list.Add(s);
            }
            return list;
        }

        public static string SpeciesNames(Zone z)
        {
            List<string> names = new List<string>();
            foreach (SpeciesDef s in SpeciesIn(z)) names.Add(s.name);
            // Returns an empty string when the zone has no species.
            return string.Join(", ", names);
        }

        /// <summary>
        /// Non-meadow zones try a biome species 40% of the time and accept it if lvl ≥ minLevel −
        /// 2. Meadow zones try the meadow species 20% of the time when Historias is on. Everything
        /// else falls back to WildSpawner.SpeciesForLevel.
        /// </summary>
        string SpeciesFor(Zone z, int lvl)
        {
            if (z.biome != Biome.Pradera && UnityEngine.Random.value < 0.4f)
            {
                SpeciesDef s = Catalog.RandomBiomeSpecies((int)z.biome, lvl);
                if (s != null && lvl >= s.minLevel - 2) return s.id;
            }
            if (z.biome == Biome.Pradera && Content.On(Content.Feature.Historias) && UnityEngine.Random.value < 0.2f)
            {
                SpeciesDef m = Catalog.MeadowSpecies();
                if (m != null && lvl >= m.minLevel) return m.id;
            }
            return WildSpawner.SpeciesForLevel(lvl);
        }

        void SpawnMember(GameManager gm, Zone z, Vector3 player)
        {
            if (!PointIn(gm, z, player, out Vector3 p)) return;
            // Random.Range with ints excludes the upper bound, so + 1 makes max possible.
            int lvl = UnityEngine.Random.Range(z.min, z.max + 1);
            BeastController b = gm.Spawner.SpawnExtra(p, lvl, SpeciesFor(z, lvl), false, -1, false);
            if (b != null) { z.pack.Add(b); MarkZone(b, z); }
        }

        static void MarkZone(BeastController b, Zone z)
        {
            WildBeastAI ai = b.GetComponent<WildBeastAI>();
            if (ai != null) { ai.zoneMob = true; ai.zoneCenter = z.center; }
        }

        void SpawnAlpha(GameManager gm, Zone z, Vector3 player)
        {
            if (!PointIn(gm, z, player, out Vector3 p)) return;
            // The alpha is two levels above the band, capped at 30: a 2–4 zone gives 6 and a 28–30
            // zone gives 30.
            int lvl = Mathf.Min(30, z.max + 2);
            // Random.Range(1, 4) passes 1, 2 or 3.
            BeastController b = gm.Spawner.SpawnExtra(p, lvl, SpeciesFor(z, lvl), true, UnityEngine.Random.Range(1, 4), false);
            if (b == null) return;
            b.gameObject.name = "Alfa_" + z.name;
            b.zoneAlpha = true;
            MarkZone(b, z);
            z.alpha = b;
            // The respawn timer starts at death, five minutes after it, not at spawn time.
            b.Died += (bc, src) => { z.alphaReady = Time.time + AlphaRespawn; };
        }

        /// <summary>
        /// Pays only for the first zone whose pack or alpha holds this beast. A level-10 pack kill
        /// gives (40 + 250) × 0.25 = 72.5, which Mathf.RoundToInt rounds to 72 before Econ.Kill; an
        /// alpha multiplies that by 4, giving Econ.Kill(290).
        /// </summary>
        public static void OnKill(GameManager gm, BeastController wild, ref string msg)
        {
            if (Instance == null || wild == null || gm.InArena) return;
            foreach (Zone z in Instance.Zones)
            {
                bool inPack = z.pack.Contains(wild);
                bool isAlpha = z.alpha == wild;
                if (!inPack && !isAlpha) continue;
                PlayerProfile p = gm.Profile;
                p.huntKills++;
                int credit = Econ.Kill(Mathf.RoundToInt((40 + 25 * wild.data.level) * (isAlpha ? 4f : 1f) * 0.25f));
                p.credits += credit;
                msg += "  +" + credit + L.T(" cr (zona de caza)");
                if (isAlpha)
                {
                    p.huntAlphas++;
                    p.fragments++;
                    string extra = "";
                    // Zones with max ≥ 20 call Forge.Drop with different arguments from lower
                    // zones. The result may be null, and then no item is added.
                    ForgedWeapon fw = z.max >= 20 ? Forge.Drop(wild.data.level, 0.03f, 0f, 100f, 0f, 0f) : Forge.Drop(wild.data.level, 0.03f, 100f, 0f, 0f, 0f);
                    if (fw != null) { p.forged.Add(fw); extra = L.T(" y una pieza: ") + fw.name; }
                    gm.Say(L.T("¡Cayó el Alfa de ") + z.name + L.T("! +1 fragmento") + extra + L.T(". Vuelve en 5 minutos."), 7f, true);
                }
                return;
            }
        }
    }

    /// <summary>Tesoros del lago: puntos fijos en aguas profundas que solo alcanza una bestia
    /// anfibia nadando; se rellenan pasado un tiempo.</summary>
    public class LakeTreasures : MonoBehaviour
    {
        /// <summary>
        /// The maximum number of spots; fewer are placed when not enough deep, well-spaced water
        /// exists.
        /// </summary>
        public const int Count = 6;
        public const float Refill = 1800f; // 30 min
        public IList<Vector3> Spots => spots;
        /// <summary>
        /// Out-of-range indices are never ready. readyAt starts at 0, so every spot is ready at
        /// first.
        /// </summary>
        public bool Ready(int i) => i < readyAt.Count && Time.time >= readyAt[i];

        readonly List<Vector3> spots = new List<Vector3>();
        readonly List<Transform> buoys = new List<Transform>();
        readonly List<float> readyAt = new List<float>();
        bool built;
        float hintT;
        /// <summary>
        /// When this differs from Cooldowns.Epoch, Update reloads readyAt from the profile's stored
        /// cooldowns.
        /// </summary>
        int cdEpoch = -1;

        /// <summary>
        /// Samples a 40 × 40 grid from −520 to 520 on both axes in steps of about 26.7 m. It keeps
        /// points outside the town with a 40 m margin whose ground is more than 3 m below water.
        /// Sorting by height puts the deepest first, so the greedy pass picks the deepest spots at
        /// least 120 m apart and moves each one up to the water surface.
        /// </summary>
        void Build(GameManager gm)
        {
            built = true;
            WorldInfo w = gm.World;
            List<Vector3> cand = new List<Vector3>();
            for (int gz = 0; gz < 40; gz++)
                for (int gx = 0; gx < 40; gx++)
                {
                    float x = -520f + gx * 26.666666f, z = -520f + gz * 26.666666f;
                    Vector3 p = new Vector3(x, 0, z);
                    if (gm.IsInTown(p, 40f)) continue;
                    p.y = gm.GroundHeight(p);
                    if (p.y < w.waterLevel - 3f) cand.Add(p);
                }
            cand.Sort((a, b) => a.y.CompareTo(b.y));
            foreach (Vector3 p in cand)
            {
                bool ok = true;
                foreach (Vector3 s in spots) if (Vector2.Distance(new Vector2(s.x, s.z), new Vector2(p.x, p.z)) < 120f) ok = false;
                if (!ok) continue;
                spots.Add(new Vector3(p.x, w.waterLevel, p.z));
                if (spots.Count >= Count) break;
            }
            Material bMat = Mats.Glow(new Color(1f, 0.4f, 0.3f), 2f), wood = Mats.Solid(new Color(0.9f, 0.9f, 0.9f), 0.15f, 0.3f), box = Mats.Glow(new Color(1f, 0.8f, 0.3f), 2.5f);
            foreach (Vector3 p in spots)
            {
                Transform root = new GameObject("TesoroDelLago").transform; root.position = p;
                Props.Buoy(root, bMat, wood);
                Shapes.Make(PrimitiveType.Sphere, root, new Vector3(0, 2.1f, 0), Vector3.one * .8f, box);
                buoys.Add(root); readyAt.Add(0);
            }
        }

        void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null || gm.Profile == null) return;
            if (!built) Build(gm);
            if (gm.InTitle) return;
            // Cooldowns are stored per spot under "tesoro" plus its index, and readyAt is rebuilt
            // as now plus each remaining time.
            if (cdEpoch != Cooldowns.Epoch) { cdEpoch = Cooldowns.Epoch; for (int k = 0; k < readyAt.Count; k++) readyAt[k] = Time.time + Cooldowns.Remaining(gm.Profile, "tesoro" + k); }
            if (gm.InArena) return;
            hintT -= Time.deltaTime;
            Vector3 pp = gm.PlayerPosition;
            for (int i = 0; i < spots.Count; i++)
            {
                bool ready = Ready(i);
                if (buoys[i] != null)
                {
                    // Buoys are hidden while on cooldown. When ready, they bob ±0.25 m, offset by
                    // index so they do not move in sync.
                    buoys[i].gameObject.SetActive(ready);
                    if (ready) buoys[i].position = spots[i] + Vector3.up * Mathf.Sin(Time.time * 1.5f + i) * .25f;
                }
                if (!ready) continue;
                Vector3 d = pp - spots[i]; d.y = 0;
                // Collection needs the player within 7 m horizontally.
                if (d.magnitude > 7f) continue;
                // Solo se alcanza pilotando una bestia anfibia que esté en el agua.
                if (gm.Piloting && gm.Deployed != null && gm.Deployed.species.swimmer && gm.Deployed.InWater)
                    Collect(gm, i);
                else if (hintT <= 0f) { hintT = 6f; gm.Toast(L.T("Este tesoro flota en lo profundo: necesitas una bestia anfibia (Marea) nadando para alcanzarlo."), 4f); }
            }
        }

        void Collect(GameManager gm, int i)
        {
            PlayerProfile p = gm.Profile;
            // Refill time scales with the commander multiplier; for example, 0.5 gives 900 s,
            // which the message shows as 15 min.
            readyAt[i] = Time.time + Refill * Commander.TreasureRefillMult(p);
            Cooldowns.Set(p, "tesoro" + i, Refill * Commander.TreasureRefillMult(p));
            float m = Commander.TreasureMult(p);
            Guilds.Track(gm, Guilds.Task.Treasure, 1);
            // With m = 1.5 the player gets 420 credits, 2 fragments (1.5 rounds to even) and 45
            // scrap.
            int credit = Mathf.RoundToInt(280 * m), frag = Mathf.RoundToInt(1 * m), scrap = Mathf.RoundToInt(30 * m);
            p.credits += credit; p.fragments += frag; p.scrap += scrap;
            string extra = ""; // suerte: el comandante puede hacer los objetos más frecuentes
            // Item chance is 3% plus 10% of the commander bonus. The item level comes from the
            // active beast, or 8 without one.
            if (UnityEngine.Random.value < .03f + Commander.TreasureItemBonus(p) * .1f)
            { ForgedWeapon fw = Forge.RandomItem(p.ActiveBeast != null ? p.ActiveBeast.level : 8, Forge.RollRarityMin(Rarity.Rara)); p.forged.Add(fw); extra = L.T(" y ") + fw.name + " (" + Forge.RarityName(fw.Rarity) + ")"; }
            p.lakeTreasures++;
            Effects.Ring(spots[i], 8f, new Color(1f, .8f, .3f));
            Sfx.Play2D(Sfx.LevelUp);
            gm.Say(L.T("¡Tesoro del lago! +") + credit + L.T(" cr, ") + frag + L.T(" fragmento") + (frag == 1 ? "" : "s") + ", " + scrap + L.T(" chatarra") + extra + L.T(". Se rellena en ") + Mathf.RoundToInt(Refill * Commander.TreasureRefillMult(p) / 60f) + " min.", 7f, true);
            // Saving immediately keeps the reward and the new cooldown.
            gm.Save();
        }
    }

    /// <summary>Definición de una bestia legendaria.</summary>
    public class LegendaryDef
    {
        /// <summary>
        /// Only data fields are declared, each with its C# default: null strings, false, 0 and the
        /// enums' zero value.
        /// </summary>
        public string id, name, species, hint;
        public Biome biome;
        public bool night;
        public SkySystem.Storm storm;
        public int paint;
    }
}
