/*
 * Defines the level 90–100 region at index 4: its two zones, a boss built from wild data with
 * forced evolution flags, portal placement aimed at the world's crater, and a procedurally
 * decorated crater scene. The base class reads the overridden properties. Decorate builds the
 * floor and walls first, then reserves room for the central crystal. After that it scatters basalt
 * spikes, glowing cracks, crystals, floating fragments and islands, taking every draw from the
 * supplied rng. Props avoid each other through the shared `used` list of circles tested by Free,
 * and tall solids also record a circle in `mesas`.
 */
using System;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>"El Núcleo Roto": el final del ciclo plateado. Donde cayó el Cometa Plateado siguen cayendo fragmentos pulsantes — el suelo es cráter sellado por un cristal en forma de estrella deforme (el "Núcleo Gigante"), rodeado de agujas de basalto y grietas de energía violeta. Zonas: Borde del cráter (Nv 90–95) y Corazón roto (96–100). Bestia: el Devorador del Núcleo + el "Alfa del Núcleo".</summary>
    public class BrokenCore : RegionInstance
    {
        /// <summary>
        /// The region unlocks at the same level its wild beasts start at, 90.
        /// </summary>
        public const int UnlockLevel = 90;
        public const int MinLevel = 90;
        public const int MaxLevel = 100;
        public const string ModelOfBoss = "devorador_nucleo";

        public override int Index => 4;
        public override string RegionName => L.T("Núcleo Roto");
        public override int UnlockLvl => UnlockLevel;
        public override int MinLvl => MinLevel;
        public override int MaxLvl => MaxLevel;
        public static readonly Color CoreColor = new Color(0.75f, 0.35f, 1f);
        public override Zone[] ZoneList => Zones;

        /// <summary>
        /// Both zones have level ranges that meet without a gap: 90–95, then 96–100. Decorate
        /// indexes this array directly, with Zones[0] and Zones[1], so its order matters.
        /// </summary>
        public static readonly Zone[] Zones = new Zone[]
        {
            new Zone(L.T("Borde del cráter"), L.T("del Borde del cráter"), new Vector3(-200, 0, -40), 95, 90, 95),
            new Zone(L.T("Corazón roto"),     L.T("del Corazón roto"),     new Vector3(200, 0, -20),  100, 96, 100),
        };

        /// <summary>El Núcleo Gigante: cristal-estrella que sella el cráter.</summary>
        public static readonly Vector3 GiantCore = new Vector3(0, 0, 355);

        /// <summary>
        /// This spot is 90 units in front of GiantCore, which sits at z 355, so the boss stands
        /// between the crystal and the rest of the field.
        /// </summary>
        public override Vector3 BossSpotLocal => new Vector3(0, 0, 265); // al pie del núcleo gigante
        public override Vector3 HubPos => new Vector3(4000, 300, -200);
        public override Color Color => CoreColor;
        protected override Color WildTintColor => new Color(0.80f, 0.62f, 1f);
        public override Color? Fog => new Color(0.30f, 0.20f, 0.44f);
        public override float FogDensity => 0.0028f;
        protected override string BossName => L.T("Devorador del Núcleo");
        protected override string BossKey => ModelOfBoss;
        protected override string AlphaKey => "alfa_nucleo";
        protected override string ObjectName => "NucleoRoto";
        protected override string BossModel => ModelOfBoss;
        protected override Vector2 WeaponSeat => new Vector2(0.45f, 0.6f);

        /// <summary>
        /// MinLevel is an int appended through string concatenation, giving for example "90–100".
        /// </summary>
        public override string EnterLine =>
            L.T("El Núcleo Roto... aquí empezó todo. Salvajes de nivel ") + MinLevel + "–" + MaxLevel.ToString() + L.T(", muchas despertadas o con armadura. Aquí sale la Esquirla del núcleo.");

        /// <summary>Devorador del Núcleo: evolucionado (ruta 2), con rasgo 2.</summary>
        protected override BeastData MakeBossData(int level)
        {
            // The boss starts as ordinary wild data for species "tempano" at the requested level.
            // The three fields below then override its evolution state, route and trait.
            BeastData data = WildSpawner.MakeWildData(level, "tempano");
            data.evolved = true;
            data.evoRoute = 2;
            data.trait = 2;
            return data;
        }

        /// <summary>
        /// The portal is placed along the direction from the town center toward the crater.
        /// </summary>
        protected override Vector3 PortalDir(WorldInfo w) => w.crater - w.townCenter;
        protected override float PortalDist
        {
            get
            {
                // Without a GameManager or world there is nothing to measure, so a fixed fraction
                // of 0.6 is returned.
                GameManager gmL = GameManager.Instance;
                WorldInfo wL = gmL != null ? gmL.World : null;
                if (wL == null) return 0.6f;
                // Height is zeroed so that only horizontal distance counts.
                Vector3 d = wL.crater - wL.townCenter; d.y = 0f;
                // The portal distance is the crater distance minus 62, as a fraction of halfSize,
                // clamped to 0.3–0.9. For example, a crater 400 units away with halfSize 500 gives
                // (400−62)/500 ≈ 0.68.
                return Mathf.Clamp((d.magnitude - 62f) / wL.halfSize, 0.3f, 0.9f);
            }
        }
        /// <summary>
        /// Any candidate portal position inside lava is rejected.
        /// </summary>
        protected override bool PortalOk(Vector3 p, WorldInfo w) => !BiomeSystem.InLava(w, p);

        protected override void Decorate(Transform root, System.Random rng)
        {
            var stone = new Color(0.50f, 0.40f, 0.66f);
            var dark = new Color(0.16f, 0.12f, 0.20f);
            // The floor and walls must exist before the props below are scattered across them.
            BuildFloorAndWalls(root, rng, "crater", new Color(0.72f, 0.58f, 0.95f), 14f,
                new Color(0.14f, 0.11f, 0.18f), dark, "basalto", stone);
            var matStone = Mats.Solid(dark, 0.2f, 0.5f);

            // The circle of radius 38 around the core is reserved first, so the spike loop cannot
            // place anything over the crystal.
            var used = StartUsed();
            used.Add(new Vector4(GiantCore.x, GiantCore.z, 38f, 0));
            // El Núcleo Gigante: estrella de cristal colosal (prisma + glow).
            var core = Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(GiantCore.x, 30f, GiantCore.z),
                new Vector3(44f, 30f, 44f), matStone, null, true, "NucleoGigante");
            mesas.Add(new Vector4(GiantCore.x, GiantCore.z, 34f, 0));
            // The plain cylinder is hidden only when the glow model was actually placed; otherwise
            // it stays visible as the core.
            if (MeshyWorld.PutGlow(root, "e_nucleo_crater", MeshyWorld.Fit.Height,
                            new Bounds(new Vector3(GiantCore.x, 40f, GiantCore.z), new Vector3(52f, 80f, 52f)), Color.white, 0.9f, 30f) != null) MeshyWorld.Hide(core);
            var lc = new GameObject("LuzNucleoGigante").AddComponent<Light>();
            lc.type = LightType.Point; lc.transform.SetParent(root, false);
            // The light is raised to 45 and pulled 40 units toward −z, the side where the boss
            // stands.
            lc.transform.localPosition = new Vector3(GiantCore.x, 45f, GiantCore.z - 40f);
            lc.range = 260f; lc.intensity = 3f; lc.color = CoreColor;

            // Agujas de basalto.
            int spikes = 0;
            // The loop makes at most 600 attempts to place 30 spikes. When free space runs out,
            // fewer spikes are built.
            for (int g = 0; g < 600 && spikes < 30; g++)
            {
                float x = ((float)rng.NextDouble() * 2f - 1f) * 360f, z = ((float)rng.NextDouble() * 2f - 1f) * 360f;
                float r = 6f + (float)rng.NextDouble() * 7f;
                // Each spike needs 8 extra units of clearance beyond its own radius r (6–13).
                if (!Free(used, x, z, r + 8f, -1, 2)) continue;
                used.Add(new Vector4(x, z, r, 0));
                mesas.Add(new Vector4(x, z, r * 1.15f, 0));
                float ht = 26f + (float)rng.NextDouble() * 44f;
                // The cube is centred at half its height minus 1, so its base sinks one unit into
                // the floor.
                var sp = Shapes.Make(PrimitiveType.Cube, root, new Vector3(x, ht * 0.5f - 1f, z),
                    new Vector3(r * 1.6f, ht, r * 1.6f), matStone, Quaternion.Euler(0, (float)rng.NextDouble() * 90f, 0), true, "AgujaNucleo");
                // The model is stretched over the cube's local unit bounds, so it inherits the
                // cube's scale and rotation. Its tint is the stone color scaled by 0.8–1.15.
                if (MeshyWorld.Put(sp.transform, "basalto", MeshyWorld.Fit.Stretch, new Bounds(Vector3.zero, Vector3.one), 0f, 1f, stone * (0.8f + 0.35f * (float)rng.NextDouble())) != null) MeshyWorld.Hide(sp);
                spikes++;
            }
            // Grietas de energía (glow delgado sobre el suelo, con bifurcaciones).
            var glowMat = Mats.Glow(new Color(0.60f, 0.10f, 1f), 2.2f);
            // Each of the 44 cracks starts on a random point 60–370 units from the origin.
            for (int cr = 0; cr < 44; cr++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f, rr = 60f + (float)rng.NextDouble() * 310f;
                float cx = Mathf.Sin(a) * rr, cz = Mathf.Cos(a) * rr;
                float th = 0.6f + (float)rng.NextDouble() * 0.7f;
                // Atan2(dx, dz) measures the angle from +z, which matches the Sin/Cos direction
                // used below. The base heading points at the core with ±25° of jitter.
                float ang = Mathf.Atan2(GiantCore.x - cx, GiantCore.z - cz) * Mathf.Rad2Deg + ((float)rng.NextDouble() * 50f - 25f);
                int segs = 4 + rng.Next(3);
                // Every segment deviates up to ±40° from the base heading, not from the previous
                // segment, so cracks wobble but keep drifting toward the core.
                for (int s = 0; s < segs; s++)
                {
                    float ang2 = ang + ((float)rng.NextDouble() * 80f - 40f), len = 7f + (float)rng.NextDouble() * 9f;
                    Vector3 dir = new Vector3(Mathf.Sin(ang2 * Mathf.Deg2Rad), 0f, Mathf.Cos(ang2 * Mathf.Deg2Rad));
                    Vector3 seg = new Vector3(cx, 0.06f, cz) + dir * (len * 0.5f);
                    // Segments beyond 390 units are skipped, but the walker still advances past
                    // them, so a crack can resume only if it bends back inside.
                    if (Mathf.Abs(seg.x) < 390 && Mathf.Abs(seg.z) < 390)
                        Shapes.Make(PrimitiveType.Cube, root, seg, new Vector3(th * (1f - 0.12f * s), 0.08f, len + th), glowMat, Quaternion.Euler(0, ang2, 0), false, "GrietaNucleo");
                    cx += dir.x * len; cz += dir.z * len;
                }
            }
            // Cristales rotos por el campo y fragmentos estelares.
            int sh = 0;
            // The loop makes up to 700 attempts for 54 shards. The first 26 go inside the zones,
            // the rest anywhere within ±380.
            for (int n = 0; n < 700 && sh < 54; n++)
            {
                float x, z;
                if (sh < 26)
                {
                    // dentro de las zonas del cráter
                    Zone zz = Zones[1 - (sh % 2)];
                    // The radius goes up to 1.1 times the zone size, so some shards spill just
                    // past the zone edge.
                    float a = (float)rng.NextDouble() * Mathf.PI * 2f, rr = (float)rng.NextDouble() * zz.r * 1.1f;
                    x = zz.c.x + Mathf.Sin(a) * rr; z = zz.c.z + Mathf.Cos(a) * rr;
                }
                else { x = ((float)rng.NextDouble() * 2f - 1f) * 380f; z = ((float)rng.NextDouble() * 2f - 1f) * 380f; }
                if (!Free(used, x, z, 3f, 1, 2)) continue;
                used.Add(new Vector4(x, z, 2.5f, 1));
                float h = 3f + (float)rng.NextDouble() * 3.5f;
                // Every third shard, counting from shard 0, uses the "cristal" model; the rest use
                // the vein model.
                MeshyWorld.PutGlow(root, sh % 3 == 0 ? "cristal" : "e_cristal_veta", MeshyWorld.Fit.Footprint,
                    new Bounds(new Vector3(x, h * 0.5f, z), new Vector3(h, h, h)), new Color(0.75f, 0.40f, 1f), 0.8f, (float)rng.NextDouble() * 360f);
                sh++;
            }
            // The 60 fragments float 14–54 units up and skip the `used` check entirely, so they
            // may overlap other props.
            for (int fr = 0; fr < 60; fr++)
            {
                float x = ((float)rng.NextDouble() * 2f - 1f) * 380f, z = ((float)rng.NextDouble() * 2f - 1f) * 380f;
                float y = 14f + (float)rng.NextDouble() * 40f, s = 2.5f + (float)rng.NextDouble() * 4f;
                MeshyWorld.PutGlow(root, "e_fragmento_estelar", MeshyWorld.Fit.Footprint, new Bounds(new Vector3(x, y, z), new Vector3(s, s, s)), new Color(0.85f, 0.60f, 1f), 0.8f, (float)rng.NextDouble() * 360f);
            }
            // Islas flotantes (lejos, con tinte violeta).
            for (int i = 0; i < 16; i++)
            {
                // The 16 islands are spaced evenly at 22.5° steps, each jittered by up to 0.3 rad,
                // at 120–390 units out.
                float a = (float)i / 16f * Mathf.PI * 2f + (float)rng.NextDouble() * 0.3f;
                float r = 120f + (float)rng.NextDouble() * 270f;
                float x = Mathf.Sin(a) * r, z = Mathf.Cos(a) * r;
                float y = 80f + (float)rng.NextDouble() * 70f, s = 40f + (float)rng.NextDouble() * 50f;
                MeshyWorld.Put(root, "e_isla", MeshyWorld.Fit.Footprint, new Bounds(new Vector3(x, y, z), new Vector3(s, s * 0.6f, s)),
                    (float)rng.NextDouble() * 360f, 1f, stone * 1.1f);
            }
            // Ambient lighting is added last, after all the geometry.
            AddLight(root, new Color(0.85f, 0.7f, 1f), 0.75f);
        }
    }
}
