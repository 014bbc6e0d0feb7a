// Stands in for the game's web services: the price list the studio's shop charges in Shadow. It
// mirrors the game's own catalog (src/Shop.cs) and the season pass price (SeasonPass.PriceShadow).
using System.Collections.Generic;

namespace MecaBestias.Server
{
    public static class Catalog
    {
        public sealed class Item
        {
            public string Id;
            public int Price;
            // A token is used up when bought and can be bought again.
            public bool Ficha;
            // The purchase that must come first, or null.
            public string Requiere;
        }

        public const int PassPrice = 80;

        static readonly List<Item> All = new List<Item>
        {
            I("pint_cromo", 15), I("pint_carbono", 15), I("pint_neon", 15), I("pint_holograma", 15), I("pint_lava", 15), I("pint_aurora", 15),
            I("calc_rayo2", 10), I("calc_calavera", 10), I("calc_alas", 10), I("calc_corona", 10),
            I("traje_1", 15), I("traje_2", 15), I("traje_3", 15),
            I("casco_1", 15), I("casco_2", 15), I("casco_3", 15),
            I("aura_fuego", 30), I("aura_hielo", 30), I("aura_sombra", 30), I("aura_oro", 30),
            I("garaje_1", 30), I("garaje_2", 30, "garaje_1"), I("garaje_3", 30, "garaje_2"),
            I("expedicion_1", 40), I("expedicion_2", 40, "expedicion_1"),
            I("rancho_1", 30), I("rancho_2", 30, "rancho_1"),
            I("ficha_especialidad", 15, null, true), I("ficha_talentos", 10, null, true), I("ficha_comandante", 20, null, true),
        };

        static Item I(string id, int price, string requiere = null, bool ficha = false)
        {
            return new Item { Id = id, Price = price, Requiere = requiere, Ficha = ficha };
        }

        /// <summary>The item with this id, "pase_N" (N from 1) being the pass of season N; null if none.</summary>
        public static Item Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (id.StartsWith("pase_") && int.TryParse(id.Substring(5), out int season) && season >= 1 && id == "pase_" + season)
                return new Item { Id = id, Price = PassPrice };
            return All.Find(x => x.Id == id);
        }
    }
}
