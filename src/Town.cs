/*
 * Keeps per-profile town upgrade levels in an int array indexed by Up, and turns them into costs,
 * caps and multipliers. Level reads a slot and clamps it. The parameterless multipliers read
 * GameManager's current profile instead of taking one, and Ensure pads short arrays.
 */
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// El pueblo del hangar: estructuras que se suben con créditos, chatarra y fragmentos.
    /// Cada estructura sube un tope (garaje, expediciones) o un modificador
    /// (forja, reparación, radar, doma). Niveles clampados y aditivos.
    /// </summary>
    public static class Town
    {
        /// <summary>
        /// Member order is the index into p.town, Names, Effects and BaseCredits. Each of these has
        /// six entries, matching Count.
        /// </summary>
        public enum Up { Garaje, Forja, Taller, Radar, Corral, Puesto }
        public const int Count = 6;
        public const int MaxLevel = 3;

        public static readonly string[] Names = {
            L.T("Garaje ampliado"), L.T("Forja mejorada"), L.T("Taller de reparación"),
            L.T("Radar de eventos"), L.T("Corral de doma"), L.T("Puesto de expediciones") };

        public static readonly string[] Effects = {
            L.T("+2 lugares en el garaje por nivel (8 → 14)."),
            L.T("-8% de chatarra y créditos al forjar por nivel (hasta -24%)."),
            L.T("-20% en el costo de reparar por nivel (hasta -60%)."),
            L.T("Los eventos del mundo salen 15% más seguido y dan +15% de chatarra por nivel."),
            L.T("+1.5% de probabilidad de doma por nivel (hasta +4.5%)."),
            L.T("+1 expedición al mismo tiempo por nivel (2 → 5)."),
        };

        static readonly int[] BaseCredits = { 1200, 1500, 800, 1000, 1500, 1000 };

        public static int Level(PlayerProfile p, Up u)
        {
            // A null profile, a missing array or an index past its end reads as level 0. With no
            // GameManager, every multiplier therefore stays at its base value.
            if (p == null || p.town == null || (int)u >= p.town.Length) return 0;
            return Mathf.Clamp(p.town[(int)u], 0, MaxLevel);
        }

        static PlayerProfile Current
        {
            get { return GameManager.Instance != null ? GameManager.Instance.Profile : null; }
        }
        static int Lv(Up u) { return Level(Current, u); }

        /// <summary>Costo de subir de <paramref name="lvl"/> a lvl+1.</summary>
        public static int CostCredits(Up u, int lvl)
        {
            // Level 0 costs 1×, level 1 costs 3× and any higher level costs 6×. For Forja the
            // steps cost 1500, 4500 and 9000 credits.
            return BaseCredits[(int)u] * (lvl == 0 ? 1 : lvl == 1 ? 3 : 6);
        }
        public static int CostScrap(int lvl)     { return lvl == 0 ? 30 : lvl == 1 ? 90 : 200; }
        public static int CostFragments(int lvl) { return lvl == 0 ? 2 : lvl == 1 ? 6 : 14; }

        /// <summary>Tope del garaje: 8 base + 2 por nivel del Garaje + lugares de tienda.</summary>
        public static int BeastCap(PlayerProfile p)
        {
            // At Garaje level 3 this gives 8 + 6 = 14 before shop slots, matching the Effects
            // text.
            return 8 + 2 * Level(p, Up.Garaje) + Shop.ExtraGarage(p);
        }

        public static float ForgeMult()         { return 1f - 0.08f * Lv(Up.Forja); }
        public static float RepairMult()        { return 1f - 0.20f * Lv(Up.Taller); }
        /// <summary>
        /// Radar level 3 gives 0.55, a shorter interval, while EventScrapMult gives 1.45.
        /// </summary>
        public static float EventIntervalMult() { return 1f - 0.15f * Lv(Up.Radar); }
        public static float EventScrapMult()    { return 1f + 0.15f * Lv(Up.Radar); }
        public static float TameBonus(PlayerProfile p) { return 0.015f * Level(p, Up.Corral); }
        public static int ExpeditionSlots(PlayerProfile p)
        {
            return 2 + Level(p, Up.Puesto) + Commander.ExtraExpeditions(p) + Shop.ExtraExpeditions(p);
        }

        /// <summary>Arreglos guardados más cortos se completan en silencio hasta <see cref="Count"/>.</summary>
        public static void Ensure(PlayerProfile p)
        {
            // Expects a non-null profile, unlike Level. Existing levels are copied and new slots
            // start at 0. An array longer than Count is left as it is.
            if (p.town == null || p.town.Length < Count)
            {
                int[] n = new int[Count];
                if (p.town != null)
                    for (int i = 0; i < p.town.Length && i < Count; i++) n[i] = p.town[i];
                p.town = n;
            }
        }
    }
}
