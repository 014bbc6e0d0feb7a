/*
 * Catalog of cosmetics held in parallel arrays: the same index picks a suit's name, colour and
 * price, or a helmet's name, visor colour, accent colour and price. Suit arrays hold 16 entries
 * and helmet arrays 12, so any entry added to one array must be added to its siblings at the same
 * index. Ownership checks accept index 0 or below, a bit in the profile's owned mask, or an unlock
 * reported by Shop or SeasonPass.
 */
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Catálogo de cosméticos: trajes y cascos con sus nombres, colores y precios.</summary>
    public static class Outfits
    {
        // definición (índice 0 = por defecto, gratis); -1 = exclusivo (no se vende en la tienda)
        public static readonly string[] SuitNames = { L.T("Azul marino"), L.T("Rojo carreras"), L.T("Verde explorador"), L.T("Negro sigilo"), L.T("Blanco forja"), L.T("Morado Ω"),
            L.T("Arena del desierto"), L.T("Comando"), L.T("Cromado"), L.T("Sombra roja"), L.T("Tormenta"), L.T("Magma"), L.T("Glaciar"), L.T("Jade"), L.T("Eclipse"), L.T("Oro real") };
        public static readonly Color[] SuitColors = { new Color(0.24f, 0.30f, 0.45f), new Color(0.60f, 0.12f, 0.10f), new Color(0.22f, 0.40f, 0.22f), new Color(0.10f, 0.10f, 0.12f),
            new Color(0.85f, 0.85f, 0.82f), new Color(0.38f, 0.18f, 0.55f),
            new Color(0.72f, 0.58f, 0.36f), new Color(0.25f, 0.32f, 0.20f), new Color(0.75f, 0.78f, 0.82f), new Color(0.35f, 0.05f, 0.06f),
            new Color(0.18f, 0.24f, 0.55f), new Color(0.45f, 0.10f, 0.04f), new Color(0.70f, 0.82f, 0.90f), new Color(0.08f, 0.38f, 0.28f), new Color(0.20f, 0.07f, 0.30f),
            new Color(0.75f, 0.58f, 0.20f) };
        /// <summary>
        /// Indices 1–6 cost 500 to 1200, and indices 7–15 are exclusive.
        /// </summary>
        public static readonly int[] SuitPrice = { 0, 500, 500, 800, 800, 1200, 1200, -1, -1, -1, -1, -1, -1, -1, -1, -1 };

        public static readonly string[]  HelmetNames  = { L.T("Visor cian"), L.T("Visor dorado"), L.T("Visor rojo"), L.T("Visor verde"), L.T("Visor violeta"), L.T("Visor blanco"), L.T("Visor naranja"),
            L.T("Visor rosa"), L.T("Visor negro"), L.T("Visor prisma"), L.T("Visor medianoche"), L.T("Visor coral") };
        public static readonly Color[] VisorColors = { new Color(0.25f, 0.85f, 1f), new Color(1f, 0.80f, 0.25f), new Color(1f, 0.25f, 0.20f), new Color(0.35f, 1f, 0.45f), new Color(0.75f, 0.40f, 1f),
            new Color(0.95f, 0.95f, 1f), new Color(1f, 0.55f, 0.10f),
            new Color(1f, 0.45f, 0.80f), new Color(0.10f, 0.10f, 0.12f), new Color(0.85f, 0.60f, 1f), new Color(0.15f, 0.20f, 0.55f), new Color(1f, 0.55f, 0.50f) };
        public static readonly Color[] AccentColors = { new Color(0.95f, 0.50f, 0.12f), new Color(0.95f, 0.75f, 0.20f), new Color(0.85f, 0.15f, 0.12f), new Color(0.30f, 0.80f, 0.35f), new Color(0.60f, 0.30f, 0.90f),
            new Color(0.90f, 0.90f, 0.92f), new Color(1f, 0.60f, 0.15f),
            new Color(1f, 0.50f, 0.85f), new Color(0.85f, 0.15f, 0.12f), new Color(0.40f, 0.90f, 1f), new Color(0.75f, 0.80f, 0.95f), new Color(0.30f, 0.75f, 0.70f) };
        /// <summary>
        /// Helmets 1–5 are sold for 600 or 900, and helmets 6–11 are exclusive.
        /// </summary>
        public static readonly int[] HelmetPrice = { 0, 600, 600, 600, 900, 900, -1, -1, -1, -1, -1, -1 };

        /// <summary>
        /// Bit i of suitsOwned marks a suit as bought; for suit 3 the test is against mask value 8.
        /// </summary>
        public static bool SuitOwned(PlayerProfile p, int i)   => i <= 0 || (p.suitsOwned   & (1 << i)) != 0 || Shop.SuitUnlocked(p, i)   || SeasonPass.SuitUnlocked(p, i);
        /// <summary>
        /// Same rule as SuitOwned, reading helmetsOwned and the helmet unlock checks of Shop and
        /// SeasonPass.
        /// </summary>
        public static bool HelmetOwned(PlayerProfile p, int i) => i <= 0 || (p.helmetsOwned & (1 << i)) != 0 || Shop.HelmetUnlocked(p, i) || SeasonPass.HelmetUnlocked(p, i);
    }
}
