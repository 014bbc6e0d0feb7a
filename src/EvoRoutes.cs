using UnityEngine;

namespace MecaBestias
{
    /// Rutas ramificadas: al evolucionar, la bestia despierta por una ruta (clásica, furia o titán)
    /// con bonus y brillo propios.
    public static class EvoRoutes
    {
        public static readonly string[] Names = { L.T("Ω Clásica"), L.T("Ω Furia"), L.T("Ω Titán") };
        /// Qué cambia cada ruta.
        public static readonly string[] Desc = { L.T("Forma despertada equilibrada."),
            L.T("+15% potencia de fuego, +10% velocidad, +5% crítico · −8% vida. Brillo rojo."),
            L.T("+20% vida, +8 defensa, −10% daño recibido · −8% velocidad. Brillo azul.") };
        public static readonly Color[] Glow = { new Color(1f, 0.82f, 0.3f), new Color(1f, 0.3f, 0.15f), new Color(0.3f, 0.65f, 1f) };
        public const int RerouteFragments = 12;
        public const int RerouteCredits = 3000;
        /// Interruptor por contenido.
        public static bool Enabled { get { return Content.On(Content.Feature.RutasEvolucion); } }
        /// <summary>
        /// Unevolved beasts, or the feature switched off, read as route 0, so Apply changes
        /// nothing. Stored values outside 0..2 are clamped.
        /// </summary>
        public static int RouteOf(BeastData d) { return d == null || !d.evolved || !Enabled ? 0 : Mathf.Clamp(d.evoRoute, 0, 2); }

        /// Ajuste de las stats de la bestia evolucionada según su ruta (0 = clásica, sin cambios).
        public static void Apply(ref BeastStats s, BeastData d)
        {
            switch (RouteOf(d))
            {
                case 1: s.firepower *= 1.15f; s.speed *= 1.10f; s.critChance += 0.05f; s.maxHp *= 0.92f; break;  // Furia
                // Damage reduction stacks multiplicatively on incoming damage: 0.2 becomes 1 − 0.8
                // × 0.9 = 0.28.
                case 2: s.maxHp *= 1.20f; s.defense += 8f; s.dmgReduction = 1f - (1f - s.dmgReduction) * 0.9f; s.speed *= 0.92f; break;      // Titán
            }
        }

        /// La primera ruta es gratis.
        public static bool RerouteFree(BeastData d) { return d.evoRoute == 0; }
        public static bool CanReroute(BeastData d, PlayerProfile p, int route, out string reason)
        {
            reason = "";
            // A disabled feature is reported before a beast that has not evolved.
            if (!Enabled) { reason = L.T("No disponible."); return false; }
            if (!d.evolved) { reason = L.T("Primero tiene que evolucionar."); return false; }
            reason = L.T("La ruta del Despertar es para siempre."); return false; // las rutas Ω son fijas
        }
    }
}
