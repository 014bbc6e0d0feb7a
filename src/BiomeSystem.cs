using UnityEngine;

namespace MecaBestias
{
    /// <summary>Atmósfera por bioma: la niebla va viajando hacia el color del bioma en el que
    /// está el defensor (terracota en el desierto, cenicienta en el volcán, azul pálido en la
    /// nieve) y avisa al entrar en una zona nueva con la especie exclusiva de allí y el peligro.</summary>
    public class BiomeSystem : MonoBehaviour
    {
        public Biome Current { get; private set; }
        public float Strength { get; private set; }

        private void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null || gm.Profile == null) { return; }
            float dt = Time.deltaTime;
            tick -= dt;
            if (tick <= 0f)
            {
                tick = 0.25f;
                float s;
                Biome b = WorldGenerator.BiomeAt(gm.PlayerPosition, out s);
                Strength = s;
                Current = gm.InArena ? Biome.Pradera : b;
                fogTarget = Color.Lerp(FogColors[0], FogColors[(int)b], b == Biome.Pradera ? 0f : Mathf.Clamp01(s * 1.3f));
                densTarget = Mathf.Lerp(FogDensity[0], FogDensity[(int)b], b == Biome.Pradera ? 0f : Mathf.Clamp01(s * 1.3f));
                if (!gm.InTitle && !gm.InArena && Current != announced) { announced = Current; Announce(gm, Current); }
            }

            // Luz del día: los colores y la niebla son los del bioma, pero por la noche se
            // oscurecen. El clima y la región pisan lo que diga el bioma.
            float daylight = Mathf.Lerp(0.18f, 1f, SkySystem.Daylight);
            Color f = fogTarget;
            float dens = densTarget;
            switch (SkySystem.StormHere)
            {
                case SkySystem.Storm.Arena:    f = Color.Lerp(f, new Color(0.8f, 0.65f, 0.42f), 0.8f); dens *= 3.2f; break;
                case SkySystem.Storm.Ceniza:   f = Color.Lerp(f, new Color(0.25f, 0.20f, 0.19f), 0.8f); dens *= 2.6f; break;
                case SkySystem.Storm.Ventisca: f = Color.Lerp(f, new Color(0.90f, 0.93f, 0.97f), 0.8f); dens *= 3.2f; break;
                case SkySystem.Storm.Electrica: f = Color.Lerp(f, new Color(0.35f, 0.38f, 0.45f), 0.6f); dens *= 1.4f; break;
            }
            RegionInstance reg = gm.Region;
            if (reg != null && reg.Fog.HasValue) { f = reg.Fog.Value; dens = reg.FogDensity; }
            f = new Color(f.r * daylight, f.g * daylight, f.b * Mathf.Lerp(0.30f, 1f, SkySystem.Daylight), 1f);
            RenderSettings.fogColor = Color.Lerp(RenderSettings.fogColor, f, dt * 1.5f);
            RenderSettings.fogDensity = Mathf.Lerp(RenderSettings.fogDensity, dens, dt * 1.5f);
            UpdateLava(gm, dt);
        }

        private void Announce(GameManager gm, Biome b)
        {
            if (b == Biome.Pradera)
            {
                gm.Toast(L.T("Volviste a la ") + WorldGenerator.BiomeNames[0] + ".", 4f);
                return;
            }
            SpeciesDef ex = Catalog.BiomeSpecies((int)b);
            string extra = ex != null ? L.T("  Especie exclusiva: ") + ex.name + " (" + ex.animal + L.T(", Nv ") + ex.minLevel + "+)." : "";
            string danger = b == Biome.Volcan ? L.T("  ¡Cuidado con los charcos de lava!") : "";
            gm.Toast(L.T("Entrando a: ") + WorldGenerator.BiomeNames[(int)b] + "." + extra + danger, 6f);
        }

        /// <summary>¿El punto está bajo una mancha de lava del volcán? (xz + tolerancia de altura)</summary>
        public static bool InLava(WorldInfo w, Vector3 p)
        {
            if (w == null) { return false; }
            for (int i = 0; i < w.lavaPools.Count; i++)
            {
                Vector4 v = w.lavaPools[i];
                float dx = p.x - v.x, dz = p.z - v.z;
                if (dx * dx + dz * dz <= v.w * v.w && p.y < v.y + 1.5f) { return true; }
            }
            return false;
        }

        private float tick;
        private Biome announced;

        private static readonly Color[] FogColors =
        {
            new Color(0.68f, 0.78f, 0.88f), // plains
            new Color(0.86f, 0.74f, 0.55f), // desert
            new Color(0.42f, 0.28f, 0.24f), // volcano
            new Color(0.84f, 0.88f, 0.94f), // snow
        };
        private static readonly float[] FogDensity = { 0.0018f, 0.0026f, 0.0034f, 0.0030f };
        private Color fogTarget = FogColors[0];
        private float densTarget = FogDensity[0];

        // ---- Lava volcánica: quemadura por segundo estando dentro de una mancha -------------
        private float lavaTick, lavaToastT;
        private void UpdateLava(GameManager gm, float frameDt)
        {
            if (gm.World.lavaPools.Count == 0 || gm.InArena) { return; }
            lavaToastT -= frameDt; lavaTick -= frameDt;
            if (lavaTick > 0f) { return; }
            lavaTick = 0.25f;
            bool hurt = false;
            if (gm.Deployed != null && gm.Deployed.IsAlive && !gm.Deployed.stats.lavaImmune && InLava(gm.World, gm.Deployed.transform.position))
            { gm.Deployed.TakeDamage(gm.Deployed.stats.maxHp * 0.08f * 0.25f, gm.Deployed.transform.position, null); hurt = true; }
            if (gm.Pilot != null && gm.Pilot.gameObject.activeSelf && gm.Pilot.IsAlive && InLava(gm.World, gm.Pilot.transform.position))
            { gm.Pilot.TakeDamage(6.25f, gm.Pilot.transform.position, null); hurt = true; }
            foreach (var c in gm.Companions)                          // las compañeras también se queman
                if (c != null && c.IsAlive && !c.stats.lavaImmune && InLava(gm.World, c.transform.position))
                    c.TakeDamage(c.stats.maxHp * 0.08f * 0.25f, c.transform.position, null);
            // El aviso va aparte del daño y se repite como mucho cada 3 s.
            if (hurt && lavaToastT <= 0f)
            { lavaToastT = 3f; gm.Toast(L.T("¡Lava! Sal del charco o tu bestia se fundirá. (Una pieza con Infusión de Magma te protege)"), 3f); }
        }
    }
}
