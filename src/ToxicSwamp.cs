/*
 * Builds and runs the toxic swamp region: Decorate lays out the floor, pools, trees and remains
 * with a seeded random generator, and records every pool circle in Pools. Tick then reads Pools
 * through InPool each quarter second to damage the deployed beast and companions standing in the
 * water. Decorate has to run before Tick can find any pool, because Pools starts empty and is
 * refilled on each Decorate call. The other overrides supply fixed data that the base region uses:
 * levels, zones, fog, boss data and portal placement.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // Pantano de nivel 60–75. El agua tóxica de las charcas quita a tus bestias
    // un 3% de su vida máxima por segundo (tick de 0,25 s). Boss: "Madre Ciénaga".
    public class ToxicSwamp : RegionInstance
    {
        public const int UnlockLevel = 60;
        public const int MinLevel = 60, MaxLevel = 75;
        public const string ModelOfBoss = "madre_cienaga";
        public const float ToxicPerSecond = 0.03f; // fracción de vida máxima/s bajo el charco

        public static readonly Color ToxicColor = new Color(0.55f, 0.95f, 0.25f);

        public static readonly Zone[] Zones = new[] {
            new Zone(L.T("Ciénaga verde"), L.T("de la Ciénaga verde"), new Vector3(-180, 0, 150), 100, 60, 67),
            new Zone(L.T("Fosa corrosiva"), L.T("de la Fosa corrosiva"), new Vector3(170, 0, -120), 105, 68, 75)
        };

        /// <summary>
        /// Each entry packs a circle in Hub-local coordinates: x holds x, y holds z and z holds the
        /// radius. InPool reads it the same way.
        /// </summary>
        public readonly List<Vector3> Pools = new List<Vector3>();

        /// <summary>
        /// Both timers count down every frame. toxTick paces damage ticks and toxToast limits how
        /// often the warning toast appears.
        /// </summary>
        private float toxTick, toxToast;

        public override int Index => 2;
        public override string RegionName => L.T("Pantano Tóxico");
        public override int UnlockLvl => UnlockLevel;
        public override int MinLvl => MinLevel;
        public override int MaxLvl => MaxLevel;
        public override Zone[] ZoneList => Zones;
        public override Vector3 BossSpotLocal => new Vector3(250f, 0f, 250f);
        public override Vector3 HubPos => new Vector3(3600f, 300f, 3600);
        public override Color Color => ToxicColor;
        protected override Color WildTintColor => new Color(0.7f, 0.85f, 0.45f);
        protected override string BossName => L.T("Madre Ciénaga");
        protected override string BossKey => ModelOfBoss;
        protected override string AlphaKey => "alfa_pantano";
        protected override string ObjectName => "PantanoToxico";
        protected override string BossModel => ModelOfBoss;
        public override Color? Fog => new Color(0.42f, 0.52f, 0.3f);
        public override float FogDensity => 0.0034f;
        public override string EnterLine => L.T("El Pantano Tóxico... no piso el agua verde, que corroe. Salvajes de nivel ") + MinLevel + "–" + MaxLevel + L.T(", algunas despertadas o con armadura. Aquí sale el Lodo tóxico.");

        protected override BeastData MakeBossData(int level)
        {
            // The boss starts from ordinary wild data for the given level and is then forced to be
            // evolved, on route 2 and with the Corrosivo trait.
            BeastData d = WildSpawner.MakeWildData(level, "marea");
            d.evolved = true; d.evoRoute = 2;
            d.trait = 3; // Corrosivo
            return d;
        }

        protected override Vector3 PortalDir(WorldInfo w) =>
            w.biomeLabelPos.Count > 1 ? w.townCenter - w.biomeLabelPos[1] : Vector3.forward;
        protected override float PortalDist => 0.7f;
        protected override bool PortalOk(Vector3 p, WorldInfo w)
        {
            // Height is zeroed so the distance test only counts horizontal distance from the town.
            Vector3 flat = p - w.townCenter;
            flat.y = 0f;
            // A spot is accepted only on Desierto biome and more than 40 units beyond the town
            // radius.
            return WorldGenerator.BiomeAt(p, out _) == Biome.Desierto
                && flat.magnitude > w.townRadius + 40;
        }

        public bool InPool(Vector3 world)
        {
            Vector3 l = world - Hub;
            // Anything more than 6 units above the hub counts as out of the water, whatever its
            // x/z position.
            if (l.y > 6f) return false;
            foreach (Vector3 pl in Pools)
            {
                // The pool's z coordinate is stored in its y component, which is why pl.y is used
                // here.
                float dx = l.x - pl.x, dz = l.z - pl.y;
                // Squared distance is compared to the squared radius, which avoids a square root;
                // a point exactly on the edge does not count.
                if (dx * dx + dz * dz < pl.z * pl.z) return true;
            }
            return false;
        }

        protected override void Tick(GameManager gm)
        {
            toxTick -= Time.deltaTime; toxToast -= Time.deltaTime;
            if (toxTick > 0f) return;
            // The timer resets to the fixed step rather than carrying over the overshoot, so ticks
            // never bunch up after a long frame.
            toxTick = 0.25f;
            // Each tick removes 3% × 0.25 = 0.75% of max HP. For example, a 400 HP beast loses 3
            // HP per tick, which is 12 HP per second.
            bool hit = Corrode(gm.Deployed, 0.25f);
            // The non-short-circuit |= makes Corrode run on every companion, even after an earlier
            // beast was hit.
            foreach (var b in gm.Companions) hit |= Corrode(b, 0.25f);
            if (hit && toxToast <= 0f)
            {
                // After a warning, the next one waits at least 12 seconds, however many ticks keep
                // doing damage in the meantime.
                toxToast = 12f;
                gm.Toast(L.T("El agua verde corroe a tu bestia: sal del charco."), 4f);
            }
        }

        private bool Corrode(BeastController b, float dt)
        {
            // A null or dead beast, or one outside every pool, takes no damage and does not count
            // toward the toast.
            if (b == null || !b.IsAlive || !InPool(b.transform.position)) return false;
            b.TakeDamage(b.stats.maxHp * ToxicPerSecond * dt, b.transform.position, null);
            return true;
        }

        protected override void Decorate(Transform root, System.Random rng)
        {
            Color rockColor = new Color(0.4f, 0.46f, 0.3f);
            BuildFloorAndWalls(root, rng, "crater", new Color(0.72f, 0.74f, 0.42f), 12f,
                new Color(0.24f, 0.26f, 0.14f), new Color(0.22f, 0.26f, 0.16f), "roca", rockTint: rockColor);

            var used = StartUsed();
            // Pools is cleared first so that decorating again replaces the earlier pool list
            // instead of adding to it.
            Pools.Clear();
            Material waterEdge = Mats.Solid(new Color(0.1f, 0.26f, 0.06f), 0.25f, 0.96f);
            Material waterGlow = Mats.Glow(new Color(0.22f, 0.62f, 0.1f), 0.5f);
            Material bubble = Mats.Glow(new Color(0.55f, 1f, 0.3f), 1.2f);
            // Charca tóxica: charco verde + burbujas.
            Action<float, float, float, bool> pond = (px, pz, pr, big) =>
            {
                // The outer disc has diameter 2×pr, which matches the radius InPool tests. The
                // brighter centre disc covers 1.45×pr and sits slightly higher so the two do not
                // overlap.
                Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(px, 0.03f, pz), new Vector3(pr * 2f, 0.03f, pr * 2f), waterEdge, name: "CharcoToxico");
                Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(px, 0.05f, pz), new Vector3(pr * 1.45f, 0.03f, pr * 1.45f), waterGlow, name: "CharcoToxicoCentro");
                int burbs = big ? 4 : 1;
                for (int j = 0; j < burbs; j++)
                {
                    // Bubbles land at a random angle, up to 0.6×pr from the centre, so they stay
                    // on the water.
                    float am = (float)rng.NextDouble() * Mathf.PI * 2f;
                    float ar = (float)rng.NextDouble() * pr * 0.6f;
                    float s = 0.4f + (float)rng.NextDouble() * (big ? 0.9f : 0.4f);
                    Shapes.Make(PrimitiveType.Sphere, root, new Vector3(px + Mathf.Sin(am) * ar, 0.06f, pz + Mathf.Cos(am) * ar), new Vector3(s, s * 0.45f, s), bubble, name: "BurbujaToxica");
                }
            };
            // Hasta 42 charcas (pequeñas dentro de las zonas, grandes fuera), cada una con 1–2 charcos satélite.
            int mainPools = 0;
            // This stops after 3000 tries even if fewer than 42 main pools fit; mainPools counts every
            // placed main pool, inside zones or outside.
            for (int tries = 0; tries < 3000 && mainPools < 42; tries++)
            {
                // Candidates are spread uniformly over a square from -360 to 360 on each axis.
                float x = ((float)rng.NextDouble() * 2f - 1f) * 360f, z = ((float)rng.NextDouble() * 2f - 1f) * 360f;
                bool inZone = false;
                foreach (var zz in Zones) { float dx = x - zz.c.x, dz = z - zz.c.z; if (dx * dx + dz * dz < zz.r * zz.r) inZone = true; }
                // Pools inside zones have a radius of 4.5–8; those outside have 11–25.
                float r = inZone ? 4.5f + (float)rng.NextDouble() * 3.5f : 11f + (float)rng.NextDouble() * 14f;
                // Clearance is 1.5×r plus 5 units, but only the 1.5×r circle is recorded in used.
                // Satellites below go into Pools without being recorded in used.
                if (!Free(used, x, z, r * 1.5f + 5f, inZone ? 1 : -1)) continue;
                used.Add(new Vector4(x, z, r * 1.5f, 1));
                Pools.Add(new Vector3(x, z, r));
                pond(x, z, r, !inZone);
                int splashes = inZone ? 1 : 2;
                for (int s = 0; s < splashes; s++)
                {
                    float am = (float)rng.NextDouble() * Mathf.PI * 2f;
                    // Satellites sit 0.55–0.8 r from the centre and have radius 0.5–0.7 r, so they
                    // overlap the main pool's edge. For example, r = 20 gives an offset of 11–16
                    // and a radius of 10–14.
                    float off = r * (0.55f + 0.25f * (float)rng.NextDouble());
                    float pr = r * (0.5f + 0.2f * (float)rng.NextDouble());
                    float px = x + Mathf.Sin(am) * off, pz = z + Mathf.Cos(am) * off;
                    Pools.Add(new Vector3(px, pz, pr));
                    pond(px, pz, pr, false);
                }
                // Boya junto a algunas charcas grandes.
                if (!inZone && mainPools % 3 == 0)
                    MeshyWorld.Put(root, "d_boya", MeshyWorld.Fit.Height,
                        new Bounds(new Vector3(x + r * 0.3f, 1.6f, z - r * 0.2f), new Vector3(2.4f, 3.2f, 2.4f)), (float)rng.NextDouble() * 360f, tint: new Color(0.8f, 0.9f, 0.6f));
                // The count goes up after the buoy test, so an outside pool placed when the count
                // is 0, 3, 6 and so on gets a buoy.
                mainPools++;
            }

            // Árboles del pantano.
            Material trunkMat = Mats.Solid(new Color(0.24f, 0.25f, 0.18f), 0.1f, 0.2f);
            Color treeTint = new Color(0.5f, 0.52f, 0.3f);
            int made = 0;
            for (int tries = 0; tries < 3000 && made < 150; tries++)
            {
                float x = ((float)rng.NextDouble() * 2f - 1f) * 390f, z = ((float)rng.NextDouble() * 2f - 1f) * 390f;
                bool inZone = false;
                foreach (var zz in Zones) { float dx = x - zz.c.x, dz = z - zz.c.z; if (dx * dx + dz * dz < zz.r * zz.r) inZone = true; }
                float r = 1.8f + (float)rng.NextDouble() * 1.6f;
                // Trees keep 16 units of clearance inside zones and 4 outside, which leaves room
                // to move inside zones.
                if (!Free(used, x, z, r + (inZone ? 16f : 4f))) continue;
                used.Add(new Vector4(x, z, r));
                mesas.Add(new Vector4(x, z, r + 1f));
                float h = 18f + (float)rng.NextDouble() * 16f;
                // A Unity cylinder is 2 units tall, so a y-scale of h×0.25 makes a trunk h×0.5
                // tall, centred at h×0.25 with its base on the ground.
                var col = Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(x, h * 0.25f, z), new Vector3(r, h * 0.25f, r), trunkMat, keepCollider: true, name: "TroncoPantano");
                var m = MeshyWorld.Put(root, "arbol", MeshyWorld.Fit.Height,
                    new Bounds(new Vector3(x, h * 0.5f, z), new Vector3(r * 5f, h, r * 5f)),
                    (float)rng.NextDouble() * 360f, tint: treeTint * (0.8f + 0.35f * (float)rng.NextDouble()));
                // The trunk is only a fallback visual and is hidden when the tree model was
                // placed.
                if (m != null) MeshyWorld.Hide(col);
                made++;
            }

            // Restos: tocones, huesos, barriles, costillas y nidos.
            string[] remains = { "d_tocon", "d_huesos", "d_barril", "costillas", "d_tocon", "d_nido" };
            int remainsMade = 0;
            for (int tries = 0; tries < 900 && remainsMade < 70; tries++)
            {
                // remainsMade only grows on a successful placement, so the first 26 remains placed go
                // inside Zones[1] and the rest go across the whole area.
                bool inFosa = remainsMade < 26;
                // Zones[1] is the Fosa corrosiva zone.
                Zone zone = Zones[1];
                float x, z;
                if (inFosa)
                {
                    float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                    // A uniform random radius puts more remains near the zone centre than near its
                    // edge.
                    float rr = (float)rng.NextDouble() * zone.r;
                    x = zone.c.x + Mathf.Sin(a) * rr; z = zone.c.z + Mathf.Cos(a) * rr;
                }
                else { x = ((float)rng.NextDouble() * 2f - 1f) * 390f; z = ((float)rng.NextDouble() * 2f - 1f) * 390f; }
                if (!Free(used, x, z, 4f, 1)) continue;
                used.Add(new Vector4(x, z, 3.5f, 1));
                // Keys are used in order and repeat; d_tocon appears twice in the array, so stumps
                // come up twice per cycle of six.
                string rk = remains[remainsMade % remains.Length];
                // Ribs get an 11×5×11 footprint centred higher up, while the other remains fit in
                // 5×2.4×5.
                bool big = rk == "costillas";
                MeshyWorld.Put(root, rk, MeshyWorld.Fit.Footprint,
                    new Bounds(new Vector3(x, big ? 2.5f : 1.2f, z), big ? new Vector3(11f, 5f, 11f) : new Vector3(5f, 2.4f, 5f)),
                    (float)rng.NextDouble() * 360f, tint: rk == "d_barril" ? new Color(0.6f, 1.1f, 0.4f) : new Color(0.8f, 0.85f, 0.6f));
                remainsMade++;
            }

            // Luz verdosa.
            AddLight(root, new Color(0.8f, 1f, 0.6f), 0.75f);
        }
    }
}
