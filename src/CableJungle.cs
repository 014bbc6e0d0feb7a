/*
 * Defines the level 45–60 region at index 1, with two zones, a boss built from wild data, an
 * unlock test on the player's beasts, and a grassland portal placed away from the town. Decorate
 * builds the floor and walls first. It then runs four attempt-capped loops, for trees, cables,
 * generators and crystals, each drawing from the given rng and sharing the `used` circle list
 * through Free. Trees keep wider gaps inside zone circles than outside, and only trees and
 * generators add circles to `mesas`.
 */
using System;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>"Selva de Cables": una bosque denso de fibra óptica y raíces de cobre zumbando. Desbloquea al llegar a Nv 45. Dos zonas (Nv 45–52, 53–60) + la pelea de la Reina Voltio (Nv 60).</summary>
    public class CableJungle : RegionInstance
    {
        public const int UnlockLevel = 45;
        public const int MinLevel = 45;
        public const int MaxLevel = 60;
        public const string ModelOfBoss = "reina_voltio";

        public override int Index => 1;
        public override string RegionName => L.T("Selva de Cables");
        public override int UnlockLvl => UnlockLevel;
        public override int MinLvl => MinLevel;
        public override int MaxLvl => MaxLevel;
        public static readonly Color VoltColor = new Color(0.30f, 0.85f, 1f);
        public override Zone[] ZoneList => Zones;

        /// <summary>
        /// Decorate reads these zones' centres and radii, and expects index 1 to be Corazón
        /// eléctrico.
        /// </summary>
        public static readonly Zone[] Zones = new Zone[]
        {
            new Zone(L.T("Raíces de cobre"),   L.T("de las Raíces de cobre"),   new Vector3(-180, 0, -140), 100, 45, 52),
            new Zone(L.T("Corazón eléctrico"), L.T("del Corazón eléctrico"),    new Vector3(170, 0, 150),   105, 53, 60),
        };

        /// <summary>
        /// The boss fight sits in the far −x/+z corner, away from both zone centres.
        /// </summary>
        public override Vector3 BossSpotLocal => new Vector3(-240, 0, 250);
        public override Vector3 HubPos => new Vector3(-3600, 300, -3600);
        public override Color Color => VoltColor;
        protected override Color WildTintColor => new Color(0.55f, 0.85f, 0.75f);
        protected override string BossName => L.T("Reina Voltio");
        protected override string BossKey => ModelOfBoss;
        protected override string AlphaKey => "alfa_selva";
        protected override string ObjectName => "SelvaDeCables";
        protected override string BossModel => ModelOfBoss;

        public override string EnterLine =>
            L.T("La Selva de Cables... todo zumba. Salvajes de nivel ") + MinLevel + "–" + MaxLevel.ToString() + L.T(", algunas despertadas o con armadura. Aquí sale el Cable vivo.");

        /// <summary>Reina Voltio: pelea de la Selva (evolucionada, ruta 1, rasgo 1).</summary>
        protected override BeastData MakeBossData(int level)
        {
            // The boss is ordinary wild data for species "umbra" at the given level, with the
            // evolution state, route and trait overwritten.
            BeastData data = WildSpawner.MakeWildData(level, "umbra");
            data.evolved = true;
            data.evoRoute = 1;
            data.trait = 1;
            return data;
        }

        /// <summary>Desbloqueada al llegar a Nv 45 con cualquier bestia.</summary>
        public static bool Unlocked(PlayerProfile p)
        {
            // A missing profile or beast list counts as locked.
            if (p == null || p.beasts == null) return false;
            // A single beast at level 45 or higher is enough; null entries are skipped.
            foreach (var b in p.beasts) if (b != null && b.level >= UnlockLevel) return true;
            return false;
        }

        protected override Vector3 PortalDir(WorldInfo w)
        {
            // The portal direction points from the first biome label toward the town center. When
            // no labels exist, Vector3.left is used instead.
            return w.biomeLabelPos.Count > 0 ? (w.townCenter - w.biomeLabelPos[0]) : Vector3.left;
        }

        /// <summary>
        /// Unlike the crater region, this portal distance is a fixed fraction.
        /// </summary>
        protected override float PortalDist => 0.70f;

        protected override bool PortalOk(Vector3 p, WorldInfo w)
        {
            Vector3 d = p - w.townCenter; d.y = 0f;
            // A portal spot is accepted only on Pradera biome and more than 40 units beyond the
            // town radius, measured horizontally.
            return WorldGenerator.BiomeAt(p, out _) == Biome.Pradera && d.magnitude > w.townRadius + 40f;
        }

        protected override void Decorate(Transform root, System.Random rng)
        {
            var bark = new Color(0.42f, 0.60f, 0.62f);
            var edge = new Color(0.36f, 0.48f, 0.44f);
            BuildFloorAndWalls(root, rng, "crater", new Color(0.55f, 1.05f, 0.75f), 12f,
                new Color(0.20f, 0.30f, 0.22f), new Color(0.20f, 0.28f, 0.24f), "roca", edge);
            var used = StartUsed();
            var matWood = Mats.Solid(new Color(0.30f, 0.36f, 0.36f), 0.3f, 0.4f);
            int trees = 0;
            // The loop makes up to 4000 attempts for 260 trees, so the count drops when the floor
            // fills up.
            for (int g = 0; g < 4000 && trees < 260; g++)
            {
                float x = ((float)rng.NextDouble() * 2f - 1f) * 390f, z = ((float)rng.NextDouble() * 2f - 1f) * 390f;
                bool center = false;
                // A candidate counts as central if it falls inside any zone circle; squared
                // distances avoid a square root.
                foreach (var zz in Zones) { float dx = x - zz.c.x, dz = z - zz.c.z; if (dx * dx + dz * dz < zz.r * zz.r) center = true; }
                float r = 2.4f + (float)rng.NextDouble() * 2f;
                // Clearance is 14 extra units inside zones versus 4 outside, which leaves the
                // zones more open than the surrounding forest.
                if (!Free(used, x, z, r + (center ? 14f : 4f), -1, 2)) continue;
                used.Add(new Vector4(x, z, r, 0f));
                mesas.Add(new Vector4(x, z, r + 1f, 0));
                float h = 28f + (float)rng.NextDouble() * 22f;
                var tr = Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(x, h * 0.25f, z), new Vector3(r, h * 0.25f, r), matWood, null, true, "TroncoSelva");
                // About 70% of trees use the "arbol" model and the rest "pino".
                string model = rng.NextDouble() < 0.7 ? "arbol" : "pino";
                // The trunk cylinder is hidden only when the tree model was placed; otherwise it
                // stays visible as the tree.
                if (MeshyWorld.Put(root, model, MeshyWorld.Fit.Height,
                    new Bounds(new Vector3(x, h * 0.5f, z), new Vector3(r * 5f, h, r * 5f)), (float)rng.NextDouble() * 360f, 1f, bark * (0.85f + 0.3f * (float)rng.NextDouble())) != null) MeshyWorld.Hide(tr);
                trees++;
            }
            // Cables alámbricos / líneas eléctricas.
            int cables = 0;
            // Cables register a small circle in `used` but none in `mesas`.
            for (int g = 0; g < 1200 && cables < 120; g++)
            {
                float x = ((float)rng.NextDouble() * 2f - 1f) * 390f, z = ((float)rng.NextDouble() * 2f - 1f) * 390f;
                float len = 14f + (float)rng.NextDouble() * 22f;
                if (!Free(used, x, z, 3f, 1, 2)) continue;
                used.Add(new Vector4(x, z, 2.5f, 1));
                MeshyWorld.Put(root, "e_cables", MeshyWorld.Fit.Long,
                    new Bounds(new Vector3(x, 1f, z), new Vector3(len, 2f, 2.6f)), (float)rng.NextDouble() * 360f, 1f, new Color(0.85f, 1f, 0.95f));
                cables++;
            }
            // Generadores: los primeros en el Corazón, el resto por el campo.
            int gens = 0;
            // The first 8 generators land inside Zones[1]'s radius. Later ones go on a 60–360 ring
            // around the origin. Up to 400 attempts are made for 14 generators.
            for (int g = 0; g < 400 && gens < 14; g++)
            {
                Zone z = Zones[1];
                float a = (float)rng.NextDouble() * Mathf.PI * 2f, rr = gens < 8 ? (float)rng.NextDouble() * z.r : 60f + (float)rng.NextDouble() * 300f;
                float x = gens < 8 ? z.c.x + Mathf.Sin(a) * rr : Mathf.Sin(a) * rr, zz = gens < 8 ? z.c.z + Mathf.Cos(a) * rr : Mathf.Cos(a) * rr;
                if (!Free(used, x, zz, 5f, 1, 2)) continue;
                used.Add(new Vector4(x, zz, 4f, 1));
                mesas.Add(new Vector4(x, zz, 4.5f, 0));
                var cube = Shapes.Make(PrimitiveType.Cube, root, new Vector3(x, 2f, zz), new Vector3(5f, 4f, 5f), matWood, null, true, "GeneradorSelva");
                // The generator model is fitted to the cube's local unit bounds; the cube is
                // hidden only if the model was placed.
                if (MeshyWorld.Put(cube.transform, "d_generador", MeshyWorld.Fit.Stretch, new Bounds(Vector3.zero, Vector3.one), 0f, 1f, new Color(0.8f, 1f, 1f)) != null) MeshyWorld.Hide(cube);
                gens++;
            }
            // Cristales brillantes en las dos zonas.
            int cr = 0;
            for (int g = 0; g < 400 && cr < 26; g++)
            {
                // Crystals alternate zones starting with Zones[0], and may reach 1.2 times the
                // zone radius.
                Zone z = Zones[cr % 2];
                float a = (float)rng.NextDouble() * Mathf.PI * 2f, rr = (float)rng.NextDouble() * z.r * 1.2f;
                float x = z.c.x + Mathf.Sin(a) * rr, zz = z.c.z + Mathf.Cos(a) * rr;
                if (!Free(used, x, zz, 2.5f, 1, 2)) continue;
                used.Add(new Vector4(x, zz, 2f, 1));
                MeshyWorld.Put(root, "e_cristal_veta", MeshyWorld.Fit.Footprint,
                    new Bounds(new Vector3(x, 1.5f, zz), new Vector3(3.5f, 3f, 3.5f)), (float)rng.NextDouble() * 360f, 1f, new Color(0.5f, 1f, 1.2f));
                cr++;
            }
            AddLight(root, new Color(0.7f, 0.95f, 1f), 0.8f);
        }
    }
}
