using UnityEngine;

namespace MecaBestias
{
    /// Ajuste de la economía: multiplicadores de la tasa con la que cae cada recurso. Cada mult se
    /// aplica una sola vez, en el destino del recurso.
    public static class Econ
    {
        /// <summary>
        /// Random rounding keeps the expected value: 2.4 gives 3 with 40% chance and 2 otherwise.
        /// </summary>
        private static int Round(float v)
        {
            int f = Mathf.FloorToInt(v);
            return f + (Random.value < v - f ? 1 : 0);
        }

        /// Créditos de CADA kill: 0.25x, redondeado y con un mínimo de 1.
        public const float KillCredits = 0.25f;
        /// <summary>
        /// Zero or negative amounts pass through unchanged. Positive ones never drop to 0: 2 × 0.25
        /// = 0.5 still pays 1.
        /// </summary>
        public static int Kill(int credits)
        { return credits > 0 ? Mathf.Max(1, Mathf.RoundToInt(credits * KillCredits)) : credits; }

        /// Créditos de RECOMPENSA (jefe, cofre, oferta, misión...): 0.4x, redondeado y con un mínimo de 1.
        public const float RewardCredits = 0.4f;
        public static int Cr(int credits)
        { return credits > 0 ? Mathf.Max(1, Mathf.RoundToInt(credits * RewardCredits)) : credits; }

        /// Fragmentos: 0.4x con redondeo probabilístico.
        public const float Fragments = 0.4f;
        /// <summary>
        /// No floor here: 1 fragment becomes 0.4, so it is 0 most of the time.
        /// </summary>
        public static int Fr(int frags)
        { return frags > 0 ? Round(frags * Econ.Fragments) : frags; }

        /// Chatarra: 0.75x con redondeo probabilístico y un mínimo de 1.
        public const float Scrap = 0.75f;
        public static int Sc(int scrap)
        { return scrap > 0 ? Mathf.Max(1, Round(scrap * Econ.Scrap)) : scrap; }

        /// Materiales del arsenal: 0.7x con redondeo probabilístico.
        public const float Mats = 0.7f;
        public static int Mat(int mats)
        { return mats > 0 ? Round(mats * Econ.Mats) : mats; }
    }
}
