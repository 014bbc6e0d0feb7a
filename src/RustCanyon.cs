/*
 * Defines the Rust Canyon region by supplying RegionInstance's settings: level band 30–45, two
 * zones, boss and hub positions, colours, names, and a boss built as an evolved coloso on route 2
 * with trait 2. Static helpers read the region-0 material count, test unlocking, and find the
 * portal spot through a RustCanyon component on the GameManager. Decorate builds a seeded layout:
 * floor and walls, up to 22 rock mesas, then up to 40 junk props with the first 24 inside the
 * second zone. Each footprint goes into a shared used list so later placements avoid earlier ones.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias {

// =====================================================================
//  RustCanyon
// =====================================================================
// Cañón de Óxido (Nv 30–45, jefe Rey Óxido): suelo de cráter con murallas,
// mesas de roca dispersas y chatarra concentrada en el Cementerio de chatarra.
// Aquí sale la Chatarra oxidada (material de región 0).
// =====================================================================
public class RustCanyon : RegionInstance
{
    public const int UnlockLevel = 30;
    public const int MinLevel = 30;
    public const int MaxLevel = 45;
    public const string ModelOfBoss = "rey_oxido";

    public static readonly Color RustColor = new Color(0.86f, 0.45f, 0.2f);
    /// <summary>
    /// Decorate reads Zones[1]'s centre and radius to place the cemetery junk, so reordering these
    /// entries moves that scatter.
    /// </summary>
    public static readonly Zone[] Zones = {
        new Zone(L.T("Desfiladero"), L.T("del Desfiladero"), new Vector3(-190f, 0f, 120f), 95f, 30, 37),
        new Zone(L.T("Cementerio de chatarra"), L.T("del Cementerio de chatarra"), new Vector3(170f, 0f, -150f), 105f, 38, 45)
    };

    public static string MatName => L.T("Chatarra oxidada");
    public override int Index => 0;
    public override string RegionName => L.T("Cañón de Óxido");
    public override int UnlockLvl => UnlockLevel;
    public override int MinLvl => MinLevel;
    public override int MaxLvl => MaxLevel;
    public override Zone[] ZoneList => Zones;
    public override Vector3 BossSpotLocal => new Vector3(240f, 0f, 250f);
    public override Vector3 HubPos => new Vector3(3400f, 300f, -3400f);
    public override Color Color => RustColor;
    protected override Color WildTintColor => new Color(0.86f, 0.56f, 0.4f);
    protected override string BossName => L.T("Rey Óxido");
    protected override string BossKey => ModelOfBoss;
    protected override string AlphaKey => "alfa_canon";
    protected override string ObjectName => "CanonDeOxido";
    protected override string BossModel => ModelOfBoss;
    public override string EnterLine => L.T("El Cañón de Óxido... salvajes de nivel ") + MinLevel + "–" + MaxLevel + L.T(", algunas ya despertadas o con armadura. Aquí sale la Chatarra oxidada.");

    protected override BeastData MakeBossData(int level)
    {
        var data = WildSpawner.MakeWildData(level, "coloso");
        data.evolved = true;
        data.evoRoute = 2;
        data.trait = 2;
        return data;
    }

    protected override Vector3 PortalDir(WorldInfo w)
    {
        // The portal points from the town centre toward the first biome label, or along +X when
        // the world has no labels.
        return w.biomeLabelPos.Count > 0 ? w.biomeLabelPos[0] - w.townCenter : Vector3.right;
    }

    public static int Rust(PlayerProfile p) { return RegionMats.Get(p, 0); }

    public static bool Unlocked(PlayerProfile p)
    {
        if (p == null || p.beasts == null) return false;
        // Unlocked as soon as any owned beast reaches level 30; null entries are skipped.
        foreach (var b in p.beasts) if (b != null && b.level >= UnlockLevel) return true;
        return false;
    }

    public static Vector3 PortalSpot(GameManager gm)
    {
        var rc = gm.GetComponent<RustCanyon>();
        // Without a RustCanyon component the portal falls back to the town centre.
        return rc != null ? rc.PortalSpotFor(gm) : gm.World.townCenter;
    }

    protected override void Decorate(Transform root, System.Random rng)
    {
        Color rockTint = new Color(1.05f, 0.72f, 0.55f);
        Color dark = new Color(0.45f, 0.27f, 0.17f);
        BuildFloorAndWalls(root, rng, "crater", new Color(1.6f, 1.02f, 0.7f), 14f, new Color(0.62f, 0.4f, 0.26f), dark, "roca_desierto", rockTint);
        Material mesaMat = Mats.Solid(dark, 0.05f, 0.25f);
        // Each entry is (x, z, radius, kind); mesas use kind 0 and junk uses kind 1.
        List<Vector4> used = StartUsed();

        // mesas de roca
        int mesaCount = 0;
        // Up to 400 random tries within ±360 for 22 mesas; if space runs out, fewer mesas are
        // built.
        for (int tries = 0; tries < 400 && mesaCount < 22; tries++) {
            float x = ((float)rng.NextDouble() * 2f - 1f) * 360f;
            float z = ((float)rng.NextDouble() * 2f - 1f) * 360f;
            // Radius 9–18, and the free-space check adds a 6 unit margin around it.
            float r = 9f + (float)rng.NextDouble() * 9f;
            if (!Free(used, x, z, r + 6f, -1, 2)) continue;
            used.Add(new Vector4(x, z, r, 0f));
            // The mesas list gets a radius 15% larger than the stored footprint: r = 10 is
            // recorded as 11.5.
            mesas.Add(new Vector4(x, z, r * 1.15f, 0f));
            float h = 10f + (float)rng.NextDouble() * 18f;
            // The cube is r × 1.6 wide and 10–28 tall, centred at h/2 − 1 so its base sits one
            // unit below zero.
            var mesa = Shapes.Make(PrimitiveType.Cube, root, new Vector3(x, h * 0.5f - 1f, z), new Vector3(r * 1.6f, h, r * 1.6f), mesaMat,
                Quaternion.Euler(0f, (float)rng.NextDouble() * 90f, 0f), true, "MesaOxido");
            // When the rock mesh is placed, the primitive cube is hidden; otherwise the cube stays
            // visible as the mesa.
            if (MeshyWorld.Put(mesa.transform, "roca_desierto", MeshyWorld.Fit.Stretch, new Bounds(Vector3.zero, Vector3.one), 0f, 1f, rockTint) != null)
                MeshyWorld.Hide(mesa);
            mesaCount++;
        }

        // chatarra: las primeras 24 piezas en el Cementerio, el resto por todo el cañón
        string[] junk = { "d_coche", "d_chatarra", "costillas", "d_barril" };
        int junkCount = 0;
        for (int tries = 0; tries < 500 && junkCount < 40; tries++) {
            // The first 24 successful placements go into the cemetery zone; later ones use the
            // whole ±390 area.
            bool inCemetery = junkCount < 24;
            Zone zone = Zones[1];
            float x, z;
            if (inCemetery) {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                // The distance is uniform along the radius rather than over the area, so pieces
                // gather toward the zone centre.
                float d = (float)rng.NextDouble() * zone.r;
                x = zone.c.x + Mathf.Sin(a) * d;
                z = zone.c.z + Mathf.Cos(a) * d;
            } else {
                x = ((float)rng.NextDouble() * 2f - 1f) * 390f;
                z = ((float)rng.NextDouble() * 2f - 1f) * 390f;
            }
            // The check uses radius 4 but the stored footprint is 3.5, so later pieces can sit
            // slightly closer to this one.
            if (!FreeJunk(used, x, z, 4f, inCemetery)) continue;
            used.Add(new Vector4(x, z, 3.5f, 1f));
            // The model cycles through the four junk names in order of placement.
            MeshyWorld.Put(root, junk[junkCount % junk.Length], MeshyWorld.Fit.Footprint,
                new Bounds(new Vector3(x, 1.2f, z), new Vector3(6f, 2.4f, 6f)), (float)rng.NextDouble() * 360f, 1f, new Color(1.1f, 0.7f, 0.5f));
            junkCount++;
        }

        AddLight(root, new Color(1f, 0.8f, 0.62f), 1.25f);
    }

    /// <summary>
    /// Circle overlap test against every used entry, comparing squared distances so no square root
    /// is needed. For cemetery pieces, whatever entry sits at index 2 of used is ignored.
    /// </summary>
    static bool FreeJunk(List<Vector4> used, float x, float z, float r, bool cem)
    {
        for (int i = 0; i < used.Count; i++) {
            if (cem && i == 2) continue;
            Vector4 u = used[i];
            float dx = x - u.x, dz = z - u.y;
            // With r = 4 and a stored radius of 3.5, centres closer than 7.5 count as overlapping.
            if (dx * dx + dz * dz < (r + u.z) * (r + u.z)) return false;
        }
        return true;
    }
}

}
