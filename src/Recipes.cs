/*
 * Defines four combat recipes for weapons: their names, their effect texts and a crafting cost in
 * credits plus biome materials. It can price a recipe, check whether a player can afford it and
 * charge for it, and it looks up which recipe an attacker's weapon carries.
 */
using UnityEngine;

namespace MecaBestias
{
    // Receta de combate — 4 recetas con efecto en batalla.
    public static class Recipes
    {
        public const int Count = 4;
        /// <summary>
        /// Names and Desc are indexed by recipe id from 1 to Count; index 0 is the empty entry for
        /// no recipe.
        /// </summary>
        public static readonly string[] Names = { "", L.T("Vampírica"), L.T("Rebote"), L.T("Perforación absoluta"), L.T("Cosecha") };
        public static readonly string[] Desc = { "",
            L.T("6% del daño que haces cura a tu bestia."),
            L.T("Los impactos directos rebotan a otra bestia cercana (15 m) con 50% del daño."),
            L.T("Tus disparos ignoran la mitad de la defensa del objetivo."),
            L.T("+25% de chatarra por cada bestia que derribas con esta arma.") };
        public const int Credits = 1000;
        /// <summary>
        /// Material cost indexed by recipe id (row) and material index (column); row 0 costs
        /// nothing.
        /// </summary>
        private static readonly int[][] Mats = {
            new int[] {0,0,0}, new int[] {4,4,0}, new int[] {4,0,4}, new int[] {0,2,6}, new int[] {3,3,3} };

        public static int MatCost(int recipe, int mat) { return Mats[recipe][mat]; }
        public static string CostText(int recipe)
        {
            string s = "";
            for (int m = 0; m < BiomeMats.Count; m++)
                if (Mats[recipe][m] > 0) s += Mats[recipe][m] + " " + BiomeMats.Short[m] + " ";
            return s + "+ " + Credits + " cr";
        }
        /// <summary>
        /// Requires the flat credit cost and every material amount, each read through
        /// BiomeMats.Get.
        /// </summary>
        public static bool CanAfford(PlayerProfile p, int recipe)
        {
            if (p.credits < Credits) return false;
            for (int m = 0; m < BiomeMats.Count; m++) if (BiomeMats.Get(p, m) < Mats[recipe][m]) return false;
            return true;
        }
        /// <summary>
        /// Deducts credits and materials without checking balances; CanAfford is the check.
        /// </summary>
        public static void Pay(PlayerProfile p, int recipe)
        {
            p.credits -= Credits;
            for (int m = 0; m < BiomeMats.Count; m++) p.mats[m] -= Mats[recipe][m];
        }
        /// <summary>
        /// Returns the recipe id of a BeastController's weapon, or 0 for any other source or for a
        /// beast with no weapon.
        /// </summary>
        public static int Of(object source)
        {
            BeastController b = source as BeastController;
            return (b != null && b.stats.weapon != null) ? b.stats.weapon.recipe : 0;
        }
    }
}
