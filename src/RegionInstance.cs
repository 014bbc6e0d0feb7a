/*
 * Runs one instanced region that the player reaches through a portal in the overworld, with zones
 * of wild beasts, per-zone alphas and a boss on persisted cooldowns. Update builds the overworld
 * portal on first use and flags when the piloted beast is near it. While the region is Active,
 * Update also keeps beasts inside the region box, calls Refill every Respawn seconds and then the
 * subclass Tick. Enter builds the region once, moves the player to the hub, re-anchors the
 * cooldown clocks, clears leftover enemies and fills the zones; Exit destroys them and returns the
 * player beside the portal. The enemies list, the per-zone alpha arrays and the boss fields are
 * shared by Refill, the spawn methods, the death handlers and Exit.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using MecaBestias;

namespace MecaBestias
{
    /// <summary>
    /// Subclasses provide the layout (ZoneList, BossSpotLocal, HubPos, Decorate), the boss data and
    /// the portal direction; everything else is driven from here.
    /// </summary>
    public abstract class RegionInstance : MonoBehaviour
    {
        /// <summary>
        /// Filled by the Died handler that SpawnWild attaches, only for beasts that die within 8
        /// seconds of spawning; each entry records species, alpha tag, zone, seconds alive, the
        /// killer's name or type, and height above Hub.y.
        /// </summary>
        public readonly List<string> EarlyDeaths = new List<string>();
        /// <summary>
        /// Half-width around Hub in x and z; Contain tolerates 20 more before teleporting, and the
        /// floor spans Half*2+40 = 880.
        /// </summary>
        public const float Half = 420f; // caja rectangular de la región, en coordenadas locales
        /// <summary>
        /// c is the zone centre relative to Hub and r its radius. Ordinary spawns roll levels
        /// lo..hi inclusive, alphas use hi+2, and 'of' is appended to the alpha nickname.
        /// </summary>
        public struct Zone { public string name, of; public Vector3 c; public float r; public int lo, hi;
            public Zone(string n, string of, Vector3 c, float r, int lo, int hi) { name = n; this.of = of; this.c = c; this.r = r; this.lo = lo; this.hi = hi; } }
        public abstract int Index { get; }
        public abstract string RegionName { get; }
        public abstract int UnlockLvl { get; }
        public abstract int MinLvl { get; }
        public abstract int MaxLvl { get; }
        public abstract Zone[] ZoneList { get; }
        public abstract Vector3 BossSpotLocal { get; }
        public abstract Vector3 HubPos { get; }
        public abstract Color Color { get; }
        protected abstract Color WildTintColor { get; }
        protected abstract string BossName { get; }
        protected abstract string BossKey { get; }
        protected abstract string AlphaKey { get; }
        protected abstract string ObjectName { get; }
        /// <summary>
        /// SpawnBoss passes MaxLvl+2, capped at 100.
        /// </summary>
        protected abstract BeastData MakeBossData(int level);
        /// <summary>
        /// Only the horizontal part is used; PortalSpotFor normalizes it and falls back to
        /// Vector3.right when it is almost zero.
        /// </summary>
        protected abstract Vector3 PortalDir(WorldInfo w);
        protected virtual string BossModel => null; // si el jefe tiene modelo Meshy se pone aquí
        /// <summary>
        /// Fraction of the world's halfSize at which the portal search starts before stepping
        /// toward the town.
        /// </summary>
        protected virtual float PortalDist => 0.8f;
        /// <summary>
        /// Extra subclass veto checked for each candidate spot, after the dry-ground test.
        /// </summary>
        protected virtual bool PortalOk(Vector3 p, WorldInfo w) => true;
        public virtual string EnterLine => RegionName + L.T("... salvajes de nivel ") + MinLvl + "–" + MaxLvl + L.T(", algunas ya despertadas o con armadura. Aquí sale el ") + RegionMats.Name(Index) + ".";
        protected abstract void Decorate(Transform root, System.Random rng);
        /// <summary>
        /// Obstacle discs as (x, z, radius, unused) in hub-local coordinates; in this class only
        /// SpawnWild reads them, through Free.
        /// </summary>
        protected readonly List<Vector4> mesas = new List<Vector4>();

        protected readonly List<BeastController> enemies = new List<BeastController>();
        /// <summary>
        /// One slot per zone index, read and written by Refill and cleared by Exit.
        /// </summary>
        protected readonly BeastController[] alphas = new BeastController[2];
        /// <summary>
        /// Absolute Time.time after which that zone's alpha may respawn; set by SyncCooldowns and
        /// OnAlphaDied.
        /// </summary>
        protected readonly float[] alphaReady = new float[2];
        /// <summary>
        /// Spawn time of each zone's alpha, used by OnAlphaDied to recognise deaths within 8
        /// seconds.
        /// </summary>
        protected readonly float[] alphaBorn = new float[2];

        public bool Active { get; private set; }
        public float FloorY { get; private set; }
        public Vector3 Hub { get; private set; }
        public bool NearPortal { get; private set; }
        public BeastController Boss => boss;
        public int EnemyCount => enemies.Count;

        // protected: la heredan las hijas.
        protected Transform portal, root, exitPortal;
        protected BeastController boss;
        /// <summary>
        /// bossReady is an absolute Time.time gate for SpawnBoss; nextRespawn is when Update next
        /// calls Refill.
        /// </summary>
        protected float bossReady, nextRespawn;
        /// <summary>
        /// Build runs only once; later Enter calls just reactivate root.
        /// </summary>
        private bool built;
        /// <summary>
        /// Counts successful SpawnWild calls, alphas included; the boss is not counted.
        /// </summary>
        public int Spawned;

        /// <summary>
        /// True as soon as any beast in the profile has reached UnlockLvl; a null profile or beast
        /// list gives false.
        /// </summary>
        public bool IsUnlocked(PlayerProfile p)
        {
            if (p == null || p.beasts == null) return false;
            foreach (BeastData b in p.beasts) if (b != null && b.level >= UnlockLvl) return true;
            return false;
        }

        // Tras cada recarga del guardado (nueva época de Cooldowns), los relojes se reanclan a Time.time.
        int cdEpoch = -1;
        /// <summary>
        /// Turns the stored remaining seconds into absolute deadlines. Example: 300 s left at
        /// Time.time 50 gives bossReady 350. The epoch check keeps repeated calls from pushing the
        /// deadlines forward every frame. Alpha keys are AlphaKey followed by the zone index.
        /// </summary>
        void SyncCooldowns(GameManager gm)
        {
            if (cdEpoch == Cooldowns.Epoch) return; // seguro por época, no por umbral
            cdEpoch = Cooldowns.Epoch;
            bossReady = Time.time + Cooldowns.Remaining(gm.Profile, BossKey);
            for (int a = 0; a < 2; a++) alphaReady[a] = Time.time + Cooldowns.Remaining(gm.Profile, AlphaKey + a);
        }
        /// <summary>
        /// Writes zero into the stored cooldowns only; bossReady and alphaReady are re-read from
        /// them when SyncCooldowns next finds a different Cooldowns.Epoch.
        /// </summary>
        public void ClearCooldownsForTest(PlayerProfile p) {
            Cooldowns.Set(p, BossKey, 0f);
            for (int a = 0; a < 2; a++) Cooldowns.Set(p, AlphaKey + a, 0f);
        }

        /// <summary>
        /// Order matters: the portal is built before the title check so it exists behind the title
        /// screen, and dead enemies are pruned before Contain and Refill count them.
        /// </summary>
        void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null || gm.Profile == null) return;
            if (portal == null) BuildPortal(gm);
            if (gm.InTitle) return;
            SyncCooldowns(gm);
            NearPortal = false;
            if (!Active && gm.Piloting && gm.Deployed != null)
            {
                // Horizontal distance only; the beast is near when within its radius plus 6.
                Vector3 dP = gm.Deployed.transform.position - portal.position; dP.y = 0f;
                NearPortal = dP.magnitude < gm.Deployed.Radius + 6f;
            }
            if (!Active) return;
            // Losing the deployed beast inside the region forces an involuntary exit, which also
            // saves.
            if (gm.Deployed == null) { Exit(gm, false); return; }
            enemies.RemoveAll(e => e == null || !e.IsAlive);
            Contain(gm.Deployed);
            foreach (BeastController c in gm.Companions) Contain(c);
            foreach (BeastController e in enemies) Contain(e);
            // Example: with Respawn 40, a Refill at Time.time 100 schedules the next one at 140.
            if (Time.time >= nextRespawn) { nextRespawn = Time.time + Respawn; Refill(gm); }
            Tick(gm);
        }

        /// <summary>
        /// Seconds: the boss waits 1200 after dying, an alpha 600, and zones are topped up every
        /// 40.
        /// </summary>
        public const float BossCooldown = 1200f, AlphaCooldown = 600f, Respawn = 40f;
        public virtual Color? Fog => null;
        public virtual float FogDensity => 0.003f;
        protected virtual void Tick(GameManager gm) { }

        /// <summary>
        /// A beast counts as escaped when it is more than 30 below Hub or beyond Half+20 = 440 in x
        /// or z. Wild beasts with a WildBeastAI go back above their Home; everything else goes to
        /// Hub+(0,2,6), the same spot Enter uses.
        /// </summary>
        void Contain(BeastController b)
        {
            if (b == null || !b.IsAlive) return;
            Vector3 d = b.transform.position - Hub;
            if (d.y < -30f || Mathf.Abs(d.x) > Half + 20f || Mathf.Abs(d.z) > Half + 20f)
            {
                WildBeastAI w = b.team == Team.Wild ? b.GetComponent<WildBeastAI>() : null;
                b.TeleportTo(w != null ? w.Home + Vector3.up * 2f : Hub + new Vector3(0f, 2f, 6f), b.transform.rotation);
            }
        }

        /// <summary>
        /// Searches outward-in along PortalDir. Example: with PortalDist 0.8 and steps of 0.03, it
        /// tries 0.8, 0.77 and so on down to about 0.11 of halfSize. If no candidate passes, the
        /// last one tried is returned, not the town centre.
        /// </summary>
        public Vector3 PortalSpotFor(GameManager gm)
        {
            WorldInfo w = gm.World;
            Vector3 dir = PortalDir(w); dir.y = 0f; if (dir.sqrMagnitude < 0.01f) dir = Vector3.right; dir.Normalize();
            Vector3 pos = w.townCenter;
            // si no cabe a la máxima distancia, avanza hacia el pueblo hasta encontrar un sitio seco donde SÍ haya portal
            for (float dist = PortalDist; dist > 0.1f; dist -= 0.03f)
            {
                pos = w.townCenter + dir * (w.halfSize * dist);
                pos.y = gm.GroundHeight(pos);
                // A spot counts as dry when the ground is more than 1.5 above waterLevel.
                if (pos.y > w.waterLevel + 1.5f && PortalOk(pos, w)) break;
            }
            return pos;
        }

        /// <summary>
        /// Builds the overworld portal from primitives. When the "d_portal" model is ready, it adds
        /// a printed base and hides the cylinder pad. The ring sphere is hidden when PortalRing
        /// returns a ring; otherwise the empty container is destroyed.
        /// </summary>
        void BuildPortal(GameManager gm)
        {
            Vector3 pos = PortalSpotFor(gm);
            portal = new GameObject("Portal" + ObjectName).transform; portal.position = pos;
            Material ringMat = Mats.Glow(Color, 3f);
            // The pad colour is the region colour moved 60% toward a fixed grey.
            Material padMat = Mats.Solid(Color.Lerp(Color, new Color(0.35f, 0.33f, 0.3f), 0.6f), 0.2f, 0.4f);
            bool portalPrint = MeshyWorld.Ready("d_portal");
            if (portalPrint) { // base grande + el arco del portal (anillo de runas con el color de esta región)
            Transform bp = new GameObject("Portal" + ObjectName + "Base").transform; bp.position = pos;
            MeshyWorld.Put(bp, "d_portal", MeshyWorld.Fit.Footprint, new Bounds(new Vector3(0f,1.1f,0f), new Vector3(8.6f,2.2f,8.6f)), 0f, 1f, Color.Lerp(Color.white, Color, 0.5f)*1.2f); }
            var pad = Shapes.Make(PrimitiveType.Cylinder, portal, new Vector3(0f, 0.15f, 0f), new Vector3(8f, 0.3f, 8f), padMat);
            if (portalPrint) MeshyWorld.Hide(pad);
            var ring = Shapes.Make(PrimitiveType.Sphere, portal, new Vector3(0f, 3f, 0f), Vector3.one * 1.8f, ringMat);
            { Transform ar = new GameObject("Portal" + ObjectName + "Aro").transform; ar.position = pos;
              Vector3 toT = gm.World.townCenter - pos; // el arco del portal mira siempre hacia el pueblo
              // Atan2(x, z) gives the yaw around Y, measured from +Z, toward the town centre. The
              // ring sits at 1.6 on the printed base and at 0.3 on the bare pad.
              var printedRing = MeshyWorld.PortalRing(ar, new Vector3(0f, portalPrint ? 1.6f : 0.3f, 0f), 5f, Color, Mathf.Atan2(toT.x, toT.z)*Mathf.Rad2Deg);
              if (printedRing != null) MeshyWorld.Hide(ring); else Destroy(ar.gameObject); }
        }

        // --- interacción ---
        public string Prompt(GameManager gm)
        {
            // Inside the region only the exit prompt can show; outside, the locked message takes
            // precedence over the travel prompt.
            if (Active) return NearExit(gm) ? L.T("[E] Volver al mundo") : null;
            if (!NearPortal) return null;
            if (!IsUnlocked(gm.Profile)) return RegionName + L.T(": se abre cuando una de tus bestias llega al nivel ") + UnlockLvl;
            return L.T("[E] Viajar a ") + RegionName + L.T(" (Nv ") + MinLvl + "–" + MaxLvl + ")";
        }
        public bool NearExit(GameManager gm)
        {
            // Horizontal test like NearPortal, with a margin of radius plus 5.
            if (!Active || gm.Deployed == null || exitPortal == null) return false;
            Vector3 d = gm.Deployed.transform.position - exitPortal.position; d.y = 0f;
            return d.magnitude < gm.Deployed.Radius + 5f;
        }

        /// <summary>
        /// The seed depends only on Index, so Decorate rebuilds the same layout every session. The
        /// exit portal sits 18 units behind the hub on local -Z, while Enter places the player 6
        /// units ahead on +Z.
        /// </summary>
        void Build(GameManager gm)
        {
            built = true;
            Hub = HubPos;
            FloorY = Hub.y;
            root = new GameObject(ObjectName).transform;
            root.position = Hub;
            Decorate(root, new System.Random(3001 + Index * 1000));
            exitPortal = new GameObject("PortalSalida" + ObjectName).transform; exitPortal.SetParent(root, false); exitPortal.localPosition = new Vector3(0f, 0f, -18f);
            Material ringMat = Mats.Glow(Color, 2.5f);
            MeshyWorld.Pad(Shapes.Make(PrimitiveType.Cylinder, exitPortal, new Vector3(0f, 0.1f, 0f), new Vector3(7f, 0.2f, 7f), ringMat), "e_plataforma_salida", 0.9f, Color);
            var exitRing = Shapes.Make(PrimitiveType.Sphere, exitPortal, new Vector3(0f, 2.5f, 0f), Vector3.one * 1.6f, ringMat);
            // The exit ring is rotated 180 degrees, and the fallback sphere is hidden only when a
            // printed ring was created.
            if (MeshyWorld.PortalRing(exitPortal, new Vector3(0f, 0.2f, 0f), 4.2f, Color, 180f) != null) MeshyWorld.Hide(exitRing);
        }

        /// <summary>
        /// Helper for Decorate. The floor cube is 4 thick and centred at -2, so its top is at local
        /// y 0. Loops i=0,1 build walls along X at z=±(Half+8), and i=2,3 build walls along Z at
        /// x=±(Half+8). Each side consumes rng in a fixed order: 40 outer rocks every 22 units from
        /// -430 to 430, then 27 inner boulders every 30 units from -400 to 400. Changing any draw
        /// shifts every later rock and whatever Decorate draws afterward.
        /// </summary>
        protected void BuildFloorAndWalls(Transform root, System.Random rng, string floorTex, Color floorTint, float floorTile,
                                          Color groundCol, Color wallCol, string rockId, Color rockTint)
        {
            Material gMat = Mats.Solid(groundCol, 0.05f, 0.25f);
            Material wMat = Mats.Solid(wallCol, 0.05f, 0.25f);
            GameObject floor = Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, -2f, 0f), new Vector3(Half * 2f + 40f, 4f, Half * 2f + 40f), gMat, null, true, "Piso" + ObjectName);
            MeshyWorld.Floor(floor, floorTex, floorTint, floorTile);
            for (int i = 0; i < 4; i++) // 4 muros falsos (arriba/abajo/izq/der) + rocas impresas a lo largo de cada uno
            {
                bool alongX = i < 2;
                float sign = (i % 2 == 0) ? 1f : -1f;
                Vector3 offset = alongX ? new Vector3(0f, 20f, sign * (Half + 8f)) : new Vector3(sign * (Half + 8f), 20f, 0f);
                Vector3 size = alongX ? new Vector3(Half * 2f + 40f, 44f, 16f) : new Vector3(16f, 44f, Half * 2f + 40f);
                var faux = Shapes.Make(PrimitiveType.Cube, root, offset, size, wMat, null, true, "Pared" + ObjectName);
                // With the rock model available, the flat wall is hidden and only the rocks remain
                // visible.
                if (MeshyWorld.Ready(rockId)) MeshyWorld.Hide(faux);
                for (float a = -Half - 10f; a <= Half + 10f; a += 22f)
                {
                    Vector3 at = alongX ? new Vector3(a, 0f, sign * (Half + 8f)) : new Vector3(sign * (Half + 8f), 0f, a);
                    float h = 30f + (float)rng.NextDouble() * 26f, w = 36f + (float)rng.NextDouble() * 14f;
                    Vector3 size2 = alongX ? new Vector3(w, h, 26f) : new Vector3(26f, h, w);
                    // The bounds centre at h/2-2 puts each rock's base 2 below the floor top.
                    MeshyWorld.Put(root, rockId, MeshyWorld.Fit.Stretch, new Bounds(at + new Vector3(0f, h * 0.5f - 2f, 0f), size2), 0f, 1f, rockTint);
                }
                for (float a = -Half + 20f; a <= Half - 20f; a += 30f)
                {
                    float jitter = (float)rng.NextDouble() * 10f - 5f; float h = 8f + (float)rng.NextDouble() * 10f, r = 12f + (float)rng.NextDouble() * 8f;
                    Vector3 at = alongX ? new Vector3(a + jitter, 0f, sign * (Half - 10f)) : new Vector3(sign * (Half - 10f), 0f, a + jitter);
                    MeshyWorld.Put(root, rockId, MeshyWorld.Fit.Stretch, new Bounds(at + new Vector3(0f, h * 0.5f - 1f, 0f), new Vector3(r, h, r)), (float)rng.NextDouble() * 360f, 1f, rockTint * 0.9f);
                }
            }
        }

        // mesas libres donde caer el portal, las zonas y el jefe (ninguna se puede tapar)
        protected List<Vector4> StartUsed()
        {
            // Index 0 is the start point, indices 1..ZoneList.Length are the zones at 55% of their
            // radius, and the boss comes last; Free's kind==1 skip depends on this order.
            List<Vector4> u = new List<Vector4> { new Vector4(0f, 0f, 45f, 0f) }; // el punto de partida
            foreach (Zone z in ZoneList) u.Add(new Vector4(z.c.x, z.c.z, z.r * 0.55f, 0f));
            u.Add(new Vector4(BossSpotLocal.x, BossSpotLocal.z, 45f, 0f)); // el jefe
            return u;
        }

        protected void AddLight(Transform root, Color c, float intensity)
        {
            Light l = new GameObject("Luz" + ObjectName).AddComponent<Light>();
            // Point light 120 above the root with a range of 900, enough to reach the whole
            // 880-wide floor.
            l.type = LightType.Point; l.transform.SetParent(root, false); l.transform.localPosition = new Vector3(0, 120, 0);
            l.range = 900; l.intensity = intensity; l.color = c;
        }

        /// <summary>
        /// Disc overlap test where u.x and u.y are x and z, and u.z is the radius. Example: used
        /// (0,0,45) and a query at (50,0) with r=8 gives 2500 &lt; 53² = 2809, so it is not free.
        /// With kind 1, indices 1..zoneCount are skipped. An empty list is always free.
        /// </summary>
        protected static bool Free(List<Vector4> used, float x, float z, float r, int kind = -1, int zoneCount = 2)
        {
            for (int i = 0; i < used.Count; i++)
            {
                Vector4 u = used[i];
                if (kind == 1 && i >= 1 && i <= zoneCount) continue; // con kind 1 se ignoran las mesas de las zonas (sí vale la del jefe)
                float dx = x - u.x, dz = z - u.y;
                if (dx * dx + dz * dz < (r + u.z) * (r + u.z)) return false;
            }
            return true;
        }

        // --- entrar / salir ---
        public void Enter()
        {
            GameManager gm = GameManager.Instance;
            // Entry needs an unlocked region, a deployed beast being piloted, and the region not
            // already active.
            if (gm == null || Active || !IsUnlocked(gm.Profile) || gm.Deployed == null || !gm.Piloting) return;
            if (!built) Build(gm);
            root.gameObject.SetActive(true);
            Active = true;
            gm.PrepareForArena();
            gm.Deployed.TeleportTo(Hub + new Vector3(0f, 2f, 6f), Quaternion.identity);
            gm.PlaceCompanionNearPlayer();
            // SyncCooldowns runs before Refill so the alpha and boss gates are current.
            SyncCooldowns(gm); // anclar los relojes al entrar
            // Leftover enemies are destroyed so Refill counts each zone from zero.
            foreach (BeastController e in enemies) if (e != null) Destroy(e.gameObject);
            enemies.Clear();
            Refill(gm);
            nextRespawn = Time.time + Respawn;
            gm.Say(EnterLine, 9f, true);
            Sfx.Play2D(Sfx.Special);
        }

        /// <summary>
        /// For each zone, counts ordinary enemies within r+30 of the centre and spawns up to 9.
        /// Example: 6 nearby gives 3 new spawns. Beasts that wander farther are not counted, so the
        /// zone is topped up anyway. An alpha or boss respawns only when its slot is empty or dead
        /// and its deadline has passed. A null spawn leaves the slot empty for the next Refill.
        /// </summary>
        void Refill(GameManager gm)
        {
            for (int zi = 0; zi < ZoneList.Length; zi++)
            {
                Zone z = ZoneList[zi];
                int n = 0;
                foreach (BeastController e in enemies)
                {
                    Vector3 dd = e.transform.position - (Hub + z.c); dd.y = 0f;
                    if (dd.magnitude < z.r + 30f && e != alphas[zi] && e != boss) n++;
                }
                for (int i = n; i < 9; i++) SpawnWild(gm, zi, false);
                if (alphas[zi] == null || !alphas[zi].IsAlive)
                {
                    if (Time.time >= alphaReady[zi]) alphas[zi] = SpawnWild(gm, zi, true);
                }
            }
            if (boss == null || !boss.IsAlive)
                if (Time.time >= bossReady) SpawnBoss(gm);
        }

        static string RandomSpecies()
        {
            List<string> ok = new List<string>();
            foreach (SpeciesDef s in Catalog.Species) if (s != null && MeshyBeasts.Has(s.id)) ok.Add(s.id);
            // Chooses uniformly among catalogue species that have a model, and returns "coloso"
            // when none do.
            return ok.Count > 0 ? ok[UnityEngine.Random.Range(0, ok.Count)] : "coloso";
        }

        BeastController SpawnWild(GameManager gm, int zi, bool alpha)
        {
            Zone z = ZoneList[zi];
            Vector3 pos = Hub + z.c + new Vector3(0f, 2f, 0f);
            // Up to 12 tries at a point spread evenly over the disc (the square root gives uniform
            // area) within 85% of r, kept only if it clears every mesas disc by 8. After 12
            // failures the zone centre is used.
            for (int a = 0; a < 12; a++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f, d = Mathf.Sqrt(UnityEngine.Random.value) * z.r * 0.85f;
                float x = z.c.x + Mathf.Sin(ang) * d, zz = z.c.z + Mathf.Cos(ang) * d;
                if (Free(mesas, x, zz, 8f, -1, 2)) { pos = Hub + new Vector3(x, 2f, zz); break; }
            }
            // Random.Range with ints excludes the maximum, so hi+1 makes hi reachable; the result
            // is then clamped to 1..100.
            int lvl = alpha ? z.hi + 2 : UnityEngine.Random.Range(z.lo, z.hi + 1);
            string sp = RandomSpecies();
            BeastController b;
            // Alphas are always armed, ordinary beasts 18% of the time; an armed beast is evolved
            // with 55% chance, otherwise it gets a random armour base.
            bool arm = alpha || UnityEngine.Random.value < 0.18f;
            BeastData wd = WildSpawner.MakeWildData(Mathf.Clamp(lvl, 1, 100), sp);
            // The int range gives a trait of 1, 2 or 3.
            if (alpha) wd.trait = UnityEngine.Random.Range(1, 4);
            if (arm)
            {
                if (UnityEngine.Random.value < 0.55f) { wd.evolved = true; wd.evoRoute = UnityEngine.Random.Range(0, 3); }
                else wd.armorId = Forge.ArmorBases[UnityEngine.Random.Range(0, Forge.ArmorBases.Length)];
            }
            MeshyBeasts.WildTint = WildTintColor;
            // WildTint is static, so finally clears it even if spawning throws; otherwise later
            // spawns would keep this region's tint.
            try { b = gm.Spawner.SpawnData(pos, wd, arm, false); } finally { MeshyBeasts.WildTint = null; }
            if (b == null) return null; Spawned++;
            float born = Time.time;
            b.Died += (x, src) => { if (Time.time - born > 8f) return; var c = src as Component; // diagnóstico: ¿de quién fueron los primeros muertos?
                EarlyDeaths.Add(x.data.speciesId + (alpha ? " (Alfa)" : "") + " zona " + zi + " a los " + (Time.time - born).ToString("0.0") + " s por " + (c != null ? c.gameObject.name : (src != null ? src.GetType().Name : "nada")) + " y=" + (x.transform.position.y - Hub.y).ToString("0")); };
            WildBeastAI ai = b.GetComponent<WildBeastAI>();
            // Home is the zone centre, which Contain also uses when teleporting this beast back.
            if (ai != null) { ai.SetHome(Hub + z.c); ai.nativeOfInstance = true; }
            if (alpha)
            {
                b.zoneAlpha = true; b.data.nickname = L.T("Alfa ") + z.of; b.gameObject.name = "Alfa" + ObjectName + zi;
                // alphaBorn feeds the 8-second early-death check in OnAlphaDied.
                int zc = zi; alphaBorn[zi] = Time.time;
                b.Died += (x, src) => OnAlphaDied(zc, x, src);
            }
            else b.Died += (x, src) => OnWildDied(x);
            enemies.Add(b);
            return b;
        }

        /// <summary>
        /// Vector2.zero makes SeatBossWeapon return without moving anything.
        /// </summary>
        protected virtual Vector2 WeaponSeat => Vector2.zero; // por jefe: (posición a lo largo del cuerpo 0..1, altura 0..1 en el lomo)
        protected virtual bool WeaponOnModel => false;        // el arma va pegada al modelo en vez de a los huesos

        void SpawnBoss(GameManager gm)
        {
            Vector3 pos = Hub + BossSpotLocal + new Vector3(0f, 3f, 0f);
            // The boss is always two levels above the region's MaxLvl, capped at 100.
            BeastData bd = MakeBossData(Mathf.Min(MaxLvl + 2, 100));
            bd.nickname = BossName;
            bool ownModel = !string.IsNullOrEmpty(BossModel) && MeshyBeasts.Has(BossModel);
            if (ownModel) bd.modelId = BossModel; // modelo propio del jefe
            BeastController.nextSpawnIsTitan = true;
            MeshyBeasts.WildTint = ownModel ? (Color?)null : WildTintColor;
            // nextSpawnIsTitan is a static flag, reset in finally together with WildTint so only
            // this spawn is affected. The tint is skipped for a boss with its own model.
            try { boss = gm.Spawner.SpawnData(pos, bd, true, false); } finally { MeshyBeasts.WildTint = null; BeastController.nextSpawnIsTitan = false; }
            if (boss == null) return;
            // Con modelo propio no se ven las armaduras ni los brazos del build.
            if (ownModel && boss.rig != null) { foreach (Renderer r in boss.rig.armorRenderers) if (r != null) r.forceRenderingOff = true;
                // Besides the rig's armour renderers, child renderers whose names start with
                // "Meshy_arm_" are hidden as well.
                foreach (Renderer r in boss.GetComponentsInChildren<Renderer>(true)) if (r != null && r.name.StartsWith("Meshy_arm_")) r.forceRenderingOff = true; }
            if (ownModel) SeatBossWeapon(boss);
            // Tells the LOD script that renderer visibility changed.
            BeastLod lodScript = boss.GetComponent<BeastLod>(); if (lodScript != null) lodScript.MarkDirty();
            boss.noTame = true; // el jefe no se reclama
            boss.gameObject.name = BossObjectName; // el icono de mira dice “Jefe…” (no “Alfa…”) — para no confundirlo con un Alfa de zona
            WildBeastAI ai = boss.GetComponent<WildBeastAI>();
            if (ai != null) { ai.SetHome(Hub + BossSpotLocal); ai.nativeOfInstance = true; }
            boss.Died += OnBossDied;
            enemies.Add(boss);
        }

        // Las regiones no pasan por GameManager.SpawnBoss;
        // sin esto sus modelos propios nacen con el arma fuera del cuerpo.
        public string BossObjectName => L.T("Jefe") + ObjectName;
        /// <summary>
        /// Moves the weapon turret onto the boss's back. The mesh is skinned on the CPU into
        /// model-local space, and a ridge band is measured around the seat point. The turret is
        /// then offset so the lowest vertex of the base mesh lands on the chosen ridge height.
        /// Unreadable or mismatched meshes only log and return.
        /// </summary>
        void SeatBossWeapon(BeastController b)
        {
            Vector2 seat = WeaponSeat; if (seat == Vector2.zero) return;
            if (b == null || b.rig == null || b.rig.meshy == null || b.rig.turretYaw == null || b.rig.model == null) return;
            SkinnedMeshRenderer smr = b.rig.meshy.GetComponent<SkinnedMeshRenderer>(); if (smr == null) smr = b.rig.meshy.GetComponentInChildren<SkinnedMeshRenderer>();
            Transform baseSlot = b.rig.turretYaw.Find("Meshy_arma_base"); MeshFilter baseMf = baseSlot != null ? baseSlot.GetComponent<MeshFilter>() : null;
            if (smr == null || baseMf == null || baseMf.sharedMesh == null || !baseMf.sharedMesh.isReadable) {
                Debug.Log("[Region] arma de " + BossName + ": sin malla del modelo o de la base (smr=" + (smr!=null) + " base=" + (baseMf!=null) + ")");
                return; }
            Transform modelT = b.rig.model; Mesh mesh = smr.sharedMesh; Transform[] bones = smr.bones;
            if (mesh == null || !mesh.isReadable || bones == null || bones.Length == 0) { Debug.Log("[Region] arma de " + BossName + ": malla del modelo no legible"); return; }
            {
                // Con el arma pegada al modelo, las cabezas de montaje que cuelgan de un hueso pasan a colgar del modelo.
                if (WeaponOnModel)
                foreach (Transform slot in new[] { b.rig.turretYaw, b.rig.turretYaw2 }) { if (slot == null) continue; Transform s = slot; while (s.parent != null && s.parent != modelT && Array.IndexOf(bones, s.parent) < 0) s = s.parent;
                    // Climbs from each turret slot to the ancestor hanging directly under the
                    // model or a bone; if that parent is a bone, the ancestor is reparented to the
                    // model while keeping its world pose, so it stops following that bone's
                    // animation.
                    if (s.parent != null && Array.IndexOf(bones, s.parent) >= 0) s.SetParent(modelT, true); }
                // La malla en su pose actual solo para medir el lomo — no se mueve nada de ella.
                Matrix4x4[] bind = mesh.bindposes; BoneWeight[] weights = mesh.boneWeights; Vector3[] verts = mesh.vertices;
                // Needs at least 50 vertices, one weight per vertex, and a bindpose for every
                // bone.
                if (verts.Length < 50 || weights.Length != verts.Length || bind.Length < bones.Length) {
                    Debug.Log("[Region] arma de " + BossName + ": huesos que no cuadran (v=" + verts.Length + " w=" + weights.Length + " bind=" + bind.Length + " huesos=" + bones.Length + ")"); return; }
                Matrix4x4 w2l = modelT.worldToLocalMatrix; Matrix4x4[] skin = new Matrix4x4[bones.Length];
                // Each matrix maps bind pose to the current pose in model space; a missing bone
                // gets a zero matrix and adds nothing to the weighted sum.
                for (int i = 0; i < bones.Length; i++) skin[i] = bones[i] != null ? w2l * bones[i].localToWorldMatrix * bind[i] : Matrix4x4.zero;
                Vector3[] skinned = new Vector3[verts.Length];
                for (int i = 0; i < verts.Length; i++) { BoneWeight wt = weights[i]; Vector3 v = verts[i]; skinned[i] = skin[wt.boneIndex0].MultiplyPoint3x4(v) * wt.weight0 + skin[wt.boneIndex1].MultiplyPoint3x4(v) * wt.weight1
                    + skin[wt.boneIndex2].MultiplyPoint3x4(v) * wt.weight2 + skin[wt.boneIndex3].MultiplyPoint3x4(v) * wt.weight3; }
                Bounds modelB = new Bounds(skinned[0], Vector3.zero); foreach (Vector3 v in skinned) modelB.Encapsulate(v);
                // Example: with seat.x 0.4, a bounds minimum z of -2 and a length of 5, backZ is
                // 0.
                float backZ = modelB.min.z + seat.x * modelB.size.z; float midX = modelB.center.x;
                // The band is within 12% of the model's width from the centre line and 7% of its
                // length from backZ.
                List<float> ridge = new List<float>(); foreach (Vector3 v in skinned) if (Mathf.Abs(v.x - midX) < modelB.size.x * 0.12f && Mathf.Abs(v.z - backZ) < modelB.size.z * 0.07f) ridge.Add(v.y);
                if (ridge.Count < 5) { Debug.Log("[Region] arma de " + BossName + ": no hay lomo medido"); return; }
                // seat.y picks a height percentile: with 40 heights and seat.y 0.9, index 36 is
                // used.
                ridge.Sort(); float ridgeY = ridge[Mathf.Clamp(Mathf.FloorToInt(ridge.Count * seat.y), 0, ridge.Count - 1)];
                Matrix4x4 toBase = modelT.worldToLocalMatrix * baseSlot.localToWorldMatrix; float lowest = float.MaxValue;
                foreach (Vector3 v in baseMf.sharedMesh.vertices) lowest = Mathf.Min(lowest, toBase.MultiplyPoint3x4(v).y);
                Vector3 cur = modelT.InverseTransformPoint(b.rig.turretYaw.position);
                // cur and the offset are in model space, and TransformVector converts the offset
                // to world space; the second turret gets the same offset.
                b.rig.turretYaw.position += modelT.TransformVector(new Vector3(midX - cur.x, ridgeY - lowest, backZ - cur.z));
                if (b.rig.turretYaw2 != null) b.rig.turretYaw2.position += modelT.TransformVector(new Vector3(midX - cur.x, ridgeY - lowest, backZ - cur.z));
                // Builds the turret's parent path up to the beast root, for the log only.
                string ch = b.rig.turretYaw.name; for (Transform t = b.rig.turretYaw.parent; t != null && t != b.transform; t = t.parent) ch = t.name + "/" + ch;
                Debug.Log("[Region] arma de " + BossName + ": movida " + new Vector3(midX - cur.x, ridgeY - lowest, backZ - cur.z).ToString("0.00") + " (modelo " + modelB.size.ToString("0.0") + ") · cuelga de " + ch); }
        }

        // --- muertes ---
        void OnWildDied(BeastController b)
        {
            GameManager gm = GameManager.Instance; if (gm == null || b == null) return;
            // Elites give 3 to 5 region materials and others 1 or 2, since the int range excludes
            // the maximum.
            RegionMats.Add(gm, Index, b.elite ? UnityEngine.Random.Range(3, 6) : UnityEngine.Random.Range(1, 3), L.T("salvaje"));
        }

        void OnAlphaDied(int zi, BeastController b, object src)
        {
            GameManager gm = GameManager.Instance; if (gm == null) return;
            // An alpha killed within 8 seconds with no source gives no reward and no stored
            // cooldown; alphaReady 0 lets the next Refill replace it.
            if (Time.time - alphaBorn[zi] < 8f && src == null) { alphaReady[zi] = 0f; return; }
            alphaReady[zi] = Time.time + AlphaCooldown;
            // The stored cooldown mirrors the in-memory deadline so it survives a reload through
            // SyncCooldowns.
            Cooldowns.Set(gm.Profile, AlphaKey + zi, AlphaCooldown);
            RegionMats.Add(gm, Index, 10, L.T("Alfa"));
            ForgedWeapon w = Forge.Drop(b != null ? b.data.level : MaxLvl, 0.05f, 0f, 98f, 2f, 0f);
            if (w != null) { gm.Profile.forged.Add(w); gm.Toast(L.T("El Alfa dejó ") + w.name + " (" + Forge.RarityName(w.Rarity) + ")", 5f); }
            gm.Save();
        }

        void OnBossDied(BeastController b, object src)
        {
            GameManager gm = GameManager.Instance; if (gm == null) return;
            bossReady = Time.time + BossCooldown;
            Cooldowns.Set(gm.Profile, BossKey, BossCooldown);
            ForgedWeapon w = Forge.Drop(b != null ? b.data.level : MaxLvl, 0.08f, 0f, 75f, 23f, 2f);
            // Without a forged drop, the announced reward comes from Forge.Consuelo.
            string drop = w != null ? w.name + " (" + Forge.RarityName(w.Rarity) + ")" : Forge.Consuelo(gm, MaxLvl, 3f);
            if (w != null) gm.Profile.forged.Add(w);
            Forge.MaybeCore(gm, 0.3f);
            RegionMats.Add(gm, Index, 25, BossName);
            RegionMats.AddBoss(gm.Profile, Index);
            League.AddPoints(gm, 300, BossName.ToLower());
            // Rewards are announced together, then gm.Save persists the new cooldown and loot.
            gm.Say(L.T("¡Cayó ") + BossName + L.T("! Dejó ") + drop + L.T(" y 25 de ") + RegionMats.Name(Index) + ".", 8f, true);
            gm.Save();
        }

        // --- salir ---
        public void Exit(GameManager gm, bool voluntary)
        {
            // Clearing the alpha and boss slots lets the next Enter respawn them; alphaReady and
            // bossReady are kept, so killed ones stay on cooldown.
            if (!Active) return;
            Active = false;
            foreach (BeastController e in enemies) if (e != null) Destroy(e.gameObject);
            enemies.Clear();
            for (int i = 0; i < alphas.Length; i++) alphas[i] = null;
            boss = null;
            if (root != null) root.gameObject.SetActive(false);
            if (gm.Deployed != null)
            {
                // The return spot is 9 units from the portal toward the town centre, at ground
                // height plus 1.
                Vector3 back = portal.position + (gm.World.townCenter - portal.position).normalized * 9f;
                back.y = gm.GroundHeight(back) + 1f;
                gm.Deployed.TeleportTo(back, gm.Deployed.transform.rotation);
                gm.PlaceCompanionNearPlayer();
            }
            if (!voluntary) gm.Say(L.T("Volví de ") + RegionName + L.T("... necesito reparar a mi bestia."), 6f, false);
            gm.Save();
        }

        public string Banner()
        {
            if (!Active) return null;
            // The boss is listed only while it exists and is alive; the material count is read
            // from the current profile.
            return UIKit.Col(RegionName.ToUpper(), Color) + "   " + UIKit.Col(L.T("Nv ") + MinLvl + "–" + MaxLvl + L.T(" · enemigos: ") + enemies.Count + (boss != null && boss.IsAlive ? " · " + BossName + L.T(" activo") : "") + " · " + RegionMats.Name(Index) + ": " + RegionMats.Get(GameManager.Instance.Profile, Index) + L.T(" · portal de salida en el centro"), Color.gray);
        }
    }
}
