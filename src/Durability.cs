using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // Durabilidad del equipo forjado.
    // Usar una pieza forjada va gastando su vida útil (wear 0..1); la rarity alarga esa vida. Al llegar
    // a 1 se rompe y se quita sola, y hay que restaurarla (créditos + chatarra). El Mecánico restaura
    // más barato y es el único que puede hacerlo fuera del hangar.
    public static class Durability
    {
        // Desgaste por kill y recargo por knockout.
        public const float PerKill = 0.0035f, PerKnockout = 0.05f;
        /// Por rarity: LifeMult (divide el desgaste, así la pieza dura más) y RestoreCredits/RestoreScrap
        /// (coste de restaurar una pieza totalmente gastada).
        public static readonly float[] LifeMult = { 1f, 1f, 1.23f, 1.5f, 2f, 2.5f };
        /// <summary>
        /// Full-wear prices; Cost scales them by wear. Rarity 3 at wear 0.5 with a Commander
        /// multiplier of 1 costs 1600 × 0.5 = 800 credits and 10 × 0.5 = 5 scrap.
        /// </summary>
        public static readonly int[] RestoreCredits = { 200, 400, 800, 1600, 3200, 6400 };
        public static readonly int[] RestoreScrap = { 0, 0, 5, 10, 20, 40 };
        /// <summary>
        /// Applies to both credits and scrap, while Commander's repair multiplier applies to
        /// credits only. For a Mechanic, rarity 3 at wear 0.5 costs 240 credits and ceil(1.5) = 2
        /// scrap.
        /// </summary>
        public const float MechanicMult = 0.3f;

        /// Índice de rarity válido para las tablas de arriba (valores fuera de rango se clampan).
        private static int R(int r) { return Mathf.Clamp(r, 0, LifeMult.Length - 1); }

        /// Vida útil que le queda a la pieza: 1 − wear.
        public static float Life(ForgedWeapon w)
        {
            // A missing piece reads as full life, so LifeColor gives green for null.
            if (w == null) return 1f;
            return Mathf.Clamp01(1f - w.wear);
        }
        /// Texto de la vida útil en porcentaje, o "ROTA" al romperse.
        public static string LifeText(ForgedWeapon w)
        {
            if (w == null) return "";
            if (w.Broken) return L.T("ROTA");
            // Rounding up keeps any unbroken piece at 1% or more. 0% never shows, because wear 1
            // already reads as broken.
            return Mathf.CeilToInt(Life(w) * 100f) + "%"; // 95% = te queda el 95% de vida útil
        }
        /// Color de aviso según lo que queda de vida útil (verde / amarillo / naranja / rojo).
        public static Color LifeColor(ForgedWeapon w)
        {
            float life = Life(w);
            if (life <= 0f) return new Color(1f, 0.3f, 0.25f);
            if (life <= 0.1f) return new Color(1f, 0.45f, 0.3f);
            if (life <= 0.25f) return new Color(1f, 0.75f, 0.3f);
            return new Color(0.55f, 1f, 0.6f);
        }

        public static bool IsMechanic(PlayerProfile p) { return p != null && p.spec == (int)Commander.Spec.Mecanico; }

        /// Coste de restaurar la vida útil de una pieza, en proporción a lo desgastada que esté; el
        /// Mecánico paga menos y Commander puede rebajar los créditos.
        public static void Cost(PlayerProfile p, ForgedWeapon w, bool mechanic, out int credits, out int scrap)
        {
            credits = 0; scrap = 0;
            if (w == null || w.wear <= 0f) return;
            float m = (mechanic ? MechanicMult : 1f) * Commander.RepairCostMult(p);
            float worn = Mathf.Clamp01(w.wear);
            // Any wear above zero costs at least 1 credit.
            credits = Mathf.Max(1, Mathf.CeilToInt(RestoreCredits[R(w.rarity)] * worn * m));
            // Rarities whose scrap price is 0 never ask for scrap.
            scrap = RestoreScrap[R(w.rarity)] > 0 ? Mathf.CeilToInt(RestoreScrap[R(w.rarity)] * worn * (mechanic ? MechanicMult : 1f)) : 0;
        }

        /// Piezas FORJADAS equipadas en la bestia (las piezas base no se desgastan).
        public static List<ForgedWeapon> Equipped(PlayerProfile p, BeastData d)
        {
            List<ForgedWeapon> l = new List<ForgedWeapon>();
            if (p == null || d == null) return l;
            string[] slots = { d.weaponId, d.weapon2Id, d.engineId, d.plateId, d.generatorId, d.armorId };
            foreach (string s in slots)
                if (!string.IsNullOrEmpty(s) && s.StartsWith("f:"))
                {
                    ForgedWeapon f = Forge.Find(p, s);
                    // The same forged id in two slots is listed once, so it wears only once per
                    // call.
                    if (f != null && !l.Contains(f)) l.Add(f);
                }
            return l;
        }

        /// Gasta durabilidad de las piezas FORJADAS equipadas en la bestia. La que se rompe se quita sola
        /// y se avisa al bajar del 25% y del 10%.
        public static void Wear(GameManager gm, BeastData d, float amount)
        {
            PlayerProfile p = gm != null ? gm.Profile : null;
            if (p == null || d == null || amount <= 0f) return;
            bool broke = false;
            foreach (ForgedWeapon w in Equipped(p, d))
            {
                if (w.Broken) continue;
                float before = Life(w);
                // Higher rarity divides the wear. From new, at PerKill a rarity 0 piece breaks
                // after 286 kills, and a rarity 4 piece (×2) after 572.
                w.wear = Mathf.Min(1f, w.wear + amount / LifeMult[R(w.rarity)]);
                float life = Life(w);
                // Breaking replaces the 25% and 10% warnings, so each piece gets at most one
                // message per call.
                if (w.Broken)
                {
                    Unequip(p, d, w); // se quita sola
                    broke = true;
                    gm.Toast("<b>" + w.name + "</b>" + L.T(" de ") + d.DisplayName + L.T(" se rompió y se quitó sola. Restáurala en el hangar (pestaña Taller)") + (IsMechanic(p) ? L.T(" o con K en el campo.") : "."), 7f);
                    Sfx.Play2D(Sfx.Click, 1f);
                }
                else if (before > 0.1f && life <= 0.1f) gm.Toast(w.name + L.T(" de ") + d.DisplayName + L.T(": vida útil 10%. Está por romperse."), 5f);
                else if (before > 0.25f && life <= 0.25f) gm.Toast(w.name + L.T(" de ") + d.DisplayName + L.T(": vida útil 25%."), 4f);
            }
            // Called once after the loop, even when several pieces broke.
            if (broke) gm.OnEquipmentBroken(d);
        }

        private static void Unequip(PlayerProfile p, BeastData d, ForgedWeapon w)
        {
            string eid = w.Id;
            // The main weapon falls back to a base weapon instead of an empty slot. The second
            // slot empties and the active index returns to 0, so it cannot point at the emptied
            // slot.
            if (d.weaponId == eid) d.SetSlot(PartSlot.Weapon, "w_pulse_1");
            if (d.weapon2Id == eid) { d.weapon2Id = ""; d.activeWeapon = 0; }
            if (d.engineId == eid) d.engineId = "";
            if (d.plateId == eid) d.plateId = "";
            if (d.generatorId == eid) d.generatorId = "";
            if (d.armorId == eid) d.armorId = "std"; // el blindaje vuelve al acero estándar, no a ninguno
        }

        /// Restaura la vida útil de una pieza forjada (gasta los créditos y la chatarra). En misión solo
        /// el Mecánico puede hacerlo (el resto se arregla en el taller, antes o después).
        public static bool Restore(GameManager gm, ForgedWeapon w, bool inHangar)
        {
            PlayerProfile p = gm.Profile;
            if (w == null || w.wear <= 0f) return false;
            bool mech = IsMechanic(p);
            if (!inHangar && !mech) { gm.Toast(L.T("Solo el Mecánico restaura piezas fuera del hangar."), 4f); return false; }
            int cr, sc;
            Cost(p, w, mech, out cr, out sc);
            // All or nothing: nothing is charged unless both costs can be paid in full.
            if (p.credits < cr || p.scrap < sc)
            {
                gm.Toast(L.T("Restaurar ") + w.name + L.T(" cuesta ") + cr + " cr" + (sc > 0 ? L.T(" y ") + sc + L.T(" chatarra") : "") + ".", 4f);
                return false;
            }
            p.credits -= cr; p.scrap -= sc;
            w.wear = 0f;
            Sfx.Play2D(Sfx.Coin, 0.8f);
            return true;
        }

        /// Coste total de restaurar a tope las piezas forjadas (las mismas que toma RestoreAll), contando
        /// cada pieza una sola vez.
        public static void CostAll(GameManager gm, bool inHangar, BeastData only, out int credits, out int scrap, out int count)
        {
            PlayerProfile p = gm.Profile;
            credits = scrap = count = 0;
            HashSet<ForgedWeapon> seen = new HashSet<ForgedWeapon>();
            IEnumerable<ForgedWeapon> pool;
            // Same pool as RestoreAll, but this total assumes every piece gets paid. RestoreAll
            // skips pieces it cannot afford, so it may spend less.
            if (only != null) pool = Equipped(p, only);
            else {
                List<ForgedWeapon> l = new List<ForgedWeapon>();
                foreach (BeastController b in gm.PartyMembers())
                    if (b != null && b.data != null)
                        l.AddRange(Equipped(p, b.data));
                if (inHangar) l.AddRange(p.forged); // el silo también se repara en el hangar
                pool = l;
            }
            bool mech = IsMechanic(p);
            foreach (ForgedWeapon w in pool)
            {
                if (w == null || w.wear <= 0f || !seen.Add(w)) continue; // dedupe (una pieza puede salir repetida)
                int cr, sc;
                Cost(p, w, mech, out cr, out sc);
                credits += cr; scrap += sc; count++;
            }
        }

        /// Restaura a tope la vida útil de las piezas FORJADAS: con only=null, las equipadas en el equipo
        /// (más el silo si inHangar); con only!=null, solo las de esa bestia. Salta las que no se pueden pagar.
        public static int RestoreAll(GameManager gm, bool inHangar, BeastData only = null)
        {
            PlayerProfile p = gm.Profile;
            List<ForgedWeapon> list = new List<ForgedWeapon>();
            if (only != null) list.AddRange(Equipped(p, only));
            else
            {
                foreach (BeastController b in gm.PartyMembers())
                    if (b != null && b.data != null)
                        list.AddRange(Equipped(p, b.data));
                if (inHangar) // el silo también se repara en el hangar (Taller)
                    foreach (ForgedWeapon w in p.forged)
                        if (!list.Contains(w)) list.Add(w);
            }
            int done = 0, spentCr = 0, spentSc = 0, notEnough = 0;
            bool mech = IsMechanic(p);
            if (!inHangar && !mech) { gm.Toast(L.T("Solo el Mecánico restaura piezas fuera del hangar."), 4f); return 0; }
            // Pieces are paid in list order, party first and then the silo. When funds run short,
            // a cheaper later piece can still be restored after a dearer one is skipped.
            foreach (ForgedWeapon w in list)
            {
                if (w.wear <= 0f) continue;
                int cr, sc;
                Cost(p, w, mech, out cr, out sc);
                if (p.credits < cr || p.scrap < sc) { notEnough++; continue; }
                p.credits -= cr; p.scrap -= sc; spentCr += cr; spentSc += sc;
                w.wear = 0f;
                done++;
            }
            if (done == 0 && notEnough == 0) { gm.Toast(L.T("No hay piezas gastadas."), 4f); return 0; }
            if (done > 0) Sfx.Play2D(Sfx.Coin, 0.8f);
            gm.Toast(done + (done == 1 ? L.T(" pieza restaurada") : L.T(" piezas restauradas")) + L.T(" por ") + spentCr + " cr" + (spentSc > 0 ? L.T(" y ") + spentSc + L.T(" chatarra") : "") + (mech ? L.T(" (Mecánico)") : L.T(" (taller del pueblo)")) + "." + (notEnough > 0 ? L.T(" No alcanzó para ") + notEnough + "." : ""), 5f);
            // Saves whenever at least one piece was worn, even if none could be paid.
            gm.Save();
            return done;
        }
    }
}
