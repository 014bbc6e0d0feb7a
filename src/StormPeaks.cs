/*
 * Defines a region for levels 75 to 90. Its Decorate builds a scattered mountain landscape and
 * then passes the peak tops to a lightning effect. Decorate draws every position from the given
 * System.Random and places peaks, snowy pines, glowing crystals and rocks in that order. Each
 * accepted spot goes into the used list so that later items keep their distance, and peaks and
 * trees are also added to mesas. The peak tops are stored in world space in PeakTops. StormBolts
 * keeps a reference to that list and strikes a random top every few seconds with a jagged line and
 * a short point light.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // ================================================================
    // Nivel 75 — Picos de Tormenta.
    // Cumbres entre rayos: salvajes de nivel 75-90 y jefe Señor
    // Tormenta. Aquí sale el Cristal de rayo.
    // ================================================================

    public class StormPeaks : RegionInstance
    {
        public const int UnlockLevel = 75;
        /// <summary>
        /// Wild beasts range from 75 to 90, and the two zones split this into 75–82 and 83–90.
        /// </summary>
        public const int MinLevel = 75, MaxLevel = 90;
        public const string ModelOfBoss = "senor_tormenta";

        public override int Index => 3;
        public override string RegionName => L.T("Picos de Tormenta");
        public override int UnlockLvl => UnlockLevel;
        public override int MinLvl => MinLevel;
        public override int MaxLvl => MaxLevel;
        public static readonly Color StormColor = new Color(0.7f, 0.8f, 1f);

        /// <summary>
        /// Decorate reads each zone's c and r to keep trees back from zone areas and to cluster
        /// crystals inside them.
        /// </summary>
        public static readonly Zone[] Zones = {
            new Zone(L.T("Paso del trueno"), L.T("del Paso del trueno"), new Vector3(-170, 0, -160), 100f, 75, 82),
            new Zone(L.T("Cumbre de rayos"), L.T("de la Cumbre de rayos"), new Vector3(180, 0, 110), 105f, 83, 90),
        };
        public override Zone[] ZoneList => Zones;
        public override Vector3 BossSpotLocal => new Vector3(-40, 0, 310);
        /// <summary>
        /// This world-space origin is added to the local peak positions to produce PeakTops.
        /// </summary>
        public override Vector3 HubPos => new Vector3(-3800, 300, 3800);
        public override Color Color => StormColor;
        protected override Color WildTintColor => new Color(0.72f, 0.8f, 1f);
        protected override string BossName => L.T("Señor Tormenta");
        protected override string BossKey => ModelOfBoss;
        protected override string AlphaKey => "alfa_picos";
        protected override string ObjectName => "PicosDeTormenta";
        protected override string BossModel => ModelOfBoss;
        public override Color? Fog => new Color(0.6f, 0.66f, 0.78f);
        public override float FogDensity => 0.003f;
        /// <summary>
        /// The level range in the message comes from the constants, so changing them also changes
        /// the text.
        /// </summary>
        public override string EnterLine => L.T("Los Picos de Tormenta... los rayos no dejan de caer en las cumbres. Salvajes de nivel ") + MinLevel + "–" + MaxLevel + L.T(", algunas despertadas o con armadura. Aquí sale el Cristal de rayo.");

        protected override BeastData MakeBossData(int level)
        {
            // The boss reuses the wild data for this level built with "garra", then has its
            // evolved, evoRoute and trait fields set.
            var d = WildSpawner.MakeWildData(level, "garra");
            d.evolved = true; d.evoRoute = 1; d.trait = 1;
            return d;
        }

        protected override Vector3 PortalDir(WorldInfo w)
            => w.biomeLabelPos.Count > 2 ? w.biomeLabelPos[2] - w.townCenter : Vector3.back;
        protected override bool PortalOk(Vector3 p, WorldInfo w)
        { return WorldGenerator.BiomeAt(p, out float h) == Biome.Tundra; }

        protected override void Decorate(Transform root, System.Random rng)
        {
            var col = new Color(0.62f, 0.68f, 0.82f);
            var roof = new Color(0.30f, 0.33f, 0.42f);
            BuildFloorAndWalls(root, rng, "crater", new Color(0.78f, 0.86f, 1.05f), 13f,
                new Color(0.32f, 0.36f, 0.44f), roof, "roca", col);

            var mat = Mats.Solid(roof, metallic: 0.05f, smoothness: 0.25f);
            var used = StartUsed();
            // Cleared first so that decorating again keeps no tops from an earlier layout;
            // StormBolts receives this same list object.
            PeakTops.Clear();

            // Cumbres.
            int peaks = 0;
            // Up to 600 tries for 26 peaks; rejected spots still use up a try, so a crowded layout
            // ends with fewer peaks.
            for (int t = 0; t < 600 && peaks < 26; t++)
            {
                float x = ((float)rng.NextDouble() * 2f - 1f) * 360f;
                float z = ((float)rng.NextDouble() * 2f - 1f) * 360f;
                float d = 10f + (float)rng.NextDouble() * 9f;
                // The radius d is 10 to 19. The spot needs d + 8 of clear space, the drawn cube is
                // 1.6·d wide, and mesas records 1.15·d.
                if (!Free(used, x, z, d + 8f)) continue;
                used.Add(new Vector4(x, z, d, 0));
                mesas.Add(new Vector4(x, z, d * 1.15f, 0));
                // Height is 55 to 125. The cube is centred at h/2 − 1, so its top is at h − 1, and
                // the stored top is h − 2. Example: local (100, −50) with h 80 becomes (−3700,
                // 378, 3750).
                float h = 55f + (float)rng.NextDouble() * 70f;
                var peak = Shapes.Make(PrimitiveType.Cube, root,
                    new Vector3(x, h * 0.5f - 1f, z), new Vector3(d * 1.6f, h, d * 1.6f), mat,
                    Quaternion.Euler(0, (float)rng.NextDouble() * 90f, 0), true, "PicoTormenta");
                // The cube is passed to Hide only when Put returns a placed rock model.
                if (MeshyWorld.Put(peak.transform, "roca", MeshyWorld.Fit.Stretch, new Bounds(Vector3.zero, Vector3.one),
                        tint: col * (0.85f + 0.3f * (float)rng.NextDouble())) != null)
                    MeshyWorld.Hide(peak);
                PeakTops.Add(HubPos + new Vector3(x, h - 2f, z));
                peaks++;
            }

            // Pinos nevados.
            var stoneMat = Mats.Solid(new Color(0.30f, 0.30f, 0.34f), metallic: 0.1f, smoothness: 0.3f);
            int trees = 0;
            for (int t = 0; t < 2500 && trees < 110; t++)
            {
                float x = ((float)rng.NextDouble() * 2f - 1f) * 390f;
                float z = ((float)rng.NextDouble() * 2f - 1f) * 390f;
                bool clear = false;
                // A tree inside any zone's radius needs 18 units of clearance instead of 5.
                foreach (var zn in Zones) { float ddx = x - zn.c.x, ddz = z - zn.c.z; if (ddx*ddx + ddz*ddz < zn.r*zn.r) clear = true; }
                float d = 1.6f + (float)rng.NextDouble() * 1.2f;
                if (!Free(used, x, z, d + (clear ? 18f : 5f))) continue;
                used.Add(new Vector4(x, z, d, 0));
                mesas.Add(new Vector4(x, z, d + 1f, 0));
                float h = 16f + (float)rng.NextDouble() * 14f;
                // A Unity cylinder is two units tall per unit of scale, so this trunk spans from 0
                // to h/2. When the pine model is placed, the trunk is passed to Hide.
                var trunk = Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(x, h * 0.25f, z),
                    new Vector3(d, h * 0.25f, d), stoneMat, default, true, "TroncoPicos");
                if (MeshyWorld.Put(root, "pino_nieve", MeshyWorld.Fit.Height, new Bounds(new Vector3(x, h * 0.5f, z), new Vector3(d * 5f, h, d * 5f)),
                        (float)rng.NextDouble() * 360f, tint: new Color(0.9f, 0.95f, 1.05f)) != null)
                    MeshyWorld.Hide(trunk);
                trees++;
            }

            // Cristal de rayo abundante.
            int cr = 0;
            for (int t = 0; t < 600 && cr < 44; t++)
            {
                float x, z;
                // The first 24 crystals alternate between the two zones, counted by successful
                // placements, and fall within 1.1 times the zone radius. The remaining 20 scatter
                // over ±380.
                if (cr < 24)
                {
                    var zn = Zones[cr % 2];
                    float a = (float)rng.NextDouble() * Mathf.PI * 2f, dd = (float)rng.NextDouble() * zn.r * 1.1f;
                    x = zn.c.x + Mathf.Sin(a) * dd; z = zn.c.z + Mathf.Cos(a) * dd;
                }
                else
                {
                    x = ((float)rng.NextDouble() * 2f - 1f) * 380f;
                    z = ((float)rng.NextDouble() * 2f - 1f) * 380f;
                }
                if (!Free(used, x, z, 3f, 1)) continue;
                used.Add(new Vector4(x, z, 2.5f, 1f));
                float h = 3f + (float)rng.NextDouble() * 2.5f;
                MeshyWorld.PutGlow(root, "e_cristal_veta", MeshyWorld.Fit.Footprint,
                    new Bounds(new Vector3(x, h * 0.5f, z), new Vector3(h, h, h)), new Color(1f, 0.95f, 0.55f), 0.7f, (float)rng.NextDouble() * 360f);
                cr++;
            }
            int rocks = 0;
            for (int t = 0; t < 600 && rocks < 50; t++)
            {
                float x = ((float)rng.NextDouble() * 2f - 1f) * 390f;
                float z = ((float)rng.NextDouble() * 2f - 1f) * 390f;
                if (!Free(used, x, z, 3f, 1)) continue;
                used.Add(new Vector4(x, z, 2.5f, 1f));
                // Every third rock (0, 3, 6 …) uses basalto, and the rest use roca.
                MeshyWorld.Put(root, rocks % 3 == 0 ? "basalto" : "roca", MeshyWorld.Fit.Footprint,
                    new Bounds(new Vector3(x, 1.2f, z), new Vector3(4.5f, 2.4f, 4.5f)), (float)rng.NextDouble() * 360f, tint: col);
                rocks++;
            }
            AddLight(root, new Color(0.75f, 0.82f, 1f), 0.7f);

            // Rayos aleatorios sobre las cumbres.
            root.gameObject.AddComponent<StormBolts>().Init(PeakTops);
        }

        // Cimas de las cumbres (en coordenadas del mundo).
        public readonly List<Vector3> PeakTops = new List<Vector3>();
    }

    // Rayos que caen por azar sobre las cumbres: centelleo + destello breve.
    public class StormBolts : MonoBehaviour
    {
        /// <summary>
        /// Total number of strikes, including those made by calling Strike directly.
        /// </summary>
        public int Count { get; private set; }
        // Última cima donde cayó un rayo.
        public Vector3 LastTop { get; private set; }
        /// <summary>
        /// Holds the region's PeakTops list itself, so any later change to that list shows up here.
        /// </summary>
        List<Vector3> tops;
        LineRenderer line;
        Light flash;
        /// <summary>
        /// next is when Update fires the next strike; off is when the visible bolt and flash turn
        /// off.
        /// </summary>
        float next, off;

        /// <summary>
        /// Must run before anything shows: Update does nothing while line is null, and Strike uses
        /// both line and flash set here. The first strike comes 1.5 seconds after this call.
        /// </summary>
        public void Init(List<Vector3> peakTops)
        {
            tops = peakTops;
            var go = new GameObject("Rayo");
            go.transform.SetParent(transform, false);
            line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.sharedMaterial = Mats.Glow(new Color(0.8f, 0.9f, 1f), 5f);
            line.widthMultiplier = 1.6f;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            var fl = new GameObject("DestelloRayo").AddComponent<Light>();
            fl.transform.SetParent(transform, false);
            fl.type = LightType.Point; fl.range = 260f; fl.intensity = 0f; fl.color = new Color(0.8f, 0.9f, 1f);
            flash = fl;
            next = Time.time + 1.5f;
        }

        public void Strike()
        {
            if (tops == null || tops.Count == 0 || line == null) return;
            Vector3 top = tops[Random.Range(0, tops.Count)];
            // The bolt starts 240 above a random top, shifted up to 40 to the side.
            Vector3 start = top + new Vector3(Random.Range(-40f, 40f), 240f, Random.Range(-40f, 40f));
            // Eleven points make ten segments. The two ends stay exact so the bolt meets the peak,
            // and the nine inner points move up to 9 units in x and z.
            line.positionCount = 11;
            for (int i = 0; i <= 10; i++)
            {
                float t = i / 10f;
                Vector3 p = Vector3.Lerp(start, top, t);
                if (i > 0 && i < 10) p += new Vector3(Random.Range(-9f, 9f), 0f, Random.Range(-9f, 9f));
                line.SetPosition(i, p);
            }
            line.enabled = true;
            flash.transform.position = top + Vector3.up * 6f; flash.intensity = 6f;
            // The bolt and flash stay for 0.22 seconds; a new strike before then redraws the bolt
            // and extends that time.
            off = Time.time + 0.22f;
            LastTop = top;
            Count++;
        }

        void Update()
        {
            if (line == null) return;
            // Hiding happens before the strike check, so a strike due in the same frame is still
            // shown.
            if (line.enabled && Time.time >= off) { line.enabled = false; flash.intensity = 0f; }
            // A strike fires every 1.6 to 4.5 seconds; calling Strike from elsewhere does not
            // reset this timer.
            if (Time.time >= next) { next = Time.time + Random.Range(1.6f, 4.5f); Strike(); }
        }
    }
}
