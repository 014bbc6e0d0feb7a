/*
 * Manages boss relics. Owned ids and up to three equipped ids are stored on the player profile,
 * and each equipped relic adds a fixed bonus that stat code reads through the multiplier
 * properties or Apply. Grant awards a random relic or turns a duplicate into fragments. Toggle
 * equips or unequips a relic, refreshes the deployed beast and companions, then saves. Every bonus
 * stays neutral unless the Reliquias content feature is on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // Reliquias de Jefe.
    public static class Relics
    {
        public const int Slots = 3;
        /// <summary>
        /// Ids, Names and Desc are parallel arrays of 12 entries. Has and the bonus properties use
        /// the position, so the three arrays must stay in the same order.
        /// </summary>
        public static readonly string[] Ids = { "colmillo_alfa", "escama_titan", "pluma_cefiro", "corazon_magma",
            "ojo_cazador", "amuleto_domador", "moneda_fortuna", "engranaje_dorado", "libro_sabio",
            "nucleo_resonante", "escudo_brasa", "trebol_mecanico" };
        public static readonly string[] Names = {
            L.T("Colmillo de Alfa"), L.T("Escama de Titán"), L.T("Pluma de Céfiro"), L.T("Corazón de Magma"),
            L.T("Ojo del Cazador"), L.T("Amuleto del Domador"), L.T("Moneda de la Fortuna"),
            L.T("Engranaje Dorado"), L.T("Libro del Sabio"), L.T("Núcleo Resonante"),
            L.T("Escudo de Brasa"), L.T("Trébol Mecánico") };
        public static readonly string[] Desc = {
            L.T("+8% de daño"), L.T("+10% de vida máxima"), L.T("+8% de velocidad"), L.T("+20% de regeneración de energía"),
            L.T("+6% de probabilidad de crítico"), L.T("+2% de probabilidad de doma"), L.T("+15% de créditos por derribo"),
            L.T("+15% de chatarra por derribo"), L.T("+20% de experiencia"), L.T("−15% de recarga de especial y sobrecarga"),
            L.T("−8% de daño recibido"), L.T("5% de que la forja suba una rareza") };

        /// <summary>
        /// Current profile from the GameManager instance, or null when there is none; every bonus
        /// then reads as neutral.
        /// </summary>
        private static PlayerProfile P { get { return GameManager.Instance ? GameManager.Instance.Profile : null; } }
        public static bool Owned(PlayerProfile p, string id) { return p != null && p.relics != null && p.relics.Contains(id); }
        public static bool Equipped(PlayerProfile p, string id) { return p != null && p.relicsEquipped != null && p.relicsEquipped.Contains(id); }
        /// <summary>
        /// True only when the relic feature is on and the relic at index i is equipped on the
        /// current profile.
        /// </summary>
        public static bool Has(int i) { return Content.On(Content.Feature.Reliquias) && Equipped(P, Ids[i]); }

        public static float DamageMult { get { return Has(0) ? 1.08f : 1f; } }
        public static float HpMult { get { return Has(1) ? 1.10f : 1f; } }
        public static float SpeedMult { get { return Has(2) ? 1.08f : 1f; } }
        public static float RegenMult { get { return Has(3) ? 1.20f : 1f; } }
        public static float CritBonus { get { return Has(4) ? 0.06f : 0f; } }
        public static float TameBonus { get { return Has(5) ? 0.02f : 0f; } }
        public static float CreditMult { get { return Has(6) ? 1.15f : 1f; } }
        public static float ScrapMult { get { return Has(7) ? 1.15f : 1f; } }
        public static float XpMult { get { return Has(8) ? 1.20f : 1f; } }
        public static float CooldownMult { get { return Has(9) ? 0.85f : 1f; } }
        public static float DamageTakenMult { get { return Has(10) ? 0.92f : 1f; } }
        /// <summary>
        /// Rolls a fresh 5% chance on each read, so a second read can give a different answer.
        /// </summary>
        public static bool LuckyForge { get { return Has(11) && Random.value < 0.05f; } }

        /// <summary>
        /// Scales the stats in place. Damage reduction stacks multiplicatively with any existing
        /// reduction: 0.2 with the shield relic becomes 1 − 0.8 × 0.92 = 0.264.
        /// </summary>
        public static void Apply(ref BeastStats s)
        {
            if (!Content.On(Content.Feature.Reliquias)) return;
            s.firepower *= DamageMult;
            s.maxHp *= HpMult;
            s.speed *= SpeedMult;
            s.regen *= RegenMult;
            s.critChance += CritBonus;
            s.cooldownMult *= CooldownMult;
            s.dmgReduction = 1f - (1f - s.dmgReduction) * DamageTakenMult;
        }

        /// <summary>
        /// Picks one of the 12 relics uniformly. A duplicate adds 5 fragments with no toast, while
        /// a new relic is stored, announced and given a sound. Returns a summary text for the
        /// caller, which is empty when the feature is off.
        /// </summary>
        public static string Grant(GameManager gm)
        {
            if (!Content.On(Content.Feature.Reliquias)) return "";
            PlayerProfile p = gm.Profile;
            if (p.relics == null) p.relics = new List<string>();
            int i = Random.Range(0, Ids.Length);
            if (p.relics.Contains(Ids[i]))
            {
                p.fragments += 5;
                return L.T("reliquia repetida (") + Names[i] + L.T(") → +5 fragmentos");
            }
            p.relics.Add(Ids[i]);
            gm.Toast(L.T("¡RELIQUIA NUEVA! ") + Names[i] + ": " + Desc[i] + L.T(". Equípala en hangar → Registro → Reliquias."), 7f);
            Sfx.Play2D(Sfx.LevelUp);
            return L.T("reliquia ") + Names[i];
        }

        /// <summary>
        /// Unequipping always works. Equipping needs ownership and a free slot out of Slots;
        /// otherwise nothing changes, and a toast appears only when the slots are full.
        /// </summary>
        public static void Toggle(GameManager gm, string id)
        {
            PlayerProfile p = gm.Profile;
            if (p.relicsEquipped == null) p.relicsEquipped = new List<string>();
            if (p.relicsEquipped.Contains(id)) p.relicsEquipped.Remove(id);
            else
            {
                if (!Owned(p, id)) return;
                if (p.relicsEquipped.Count >= Slots) { gm.Toast(L.T("Solo puedes llevar ") + Slots + L.T(" reliquias. Quítate una primero."), 4f); return; }
                p.relicsEquipped.Add(id);
            }
            // Stats are recomputed right away, so the changed bonuses reach the deployed beast and
            // every companion before the profile is saved.
            if (gm.Deployed != null) gm.Deployed.RefreshStats(0f);
            foreach (BeastController c in gm.Companions) if (c != null) c.RefreshStats(0f);
            gm.Save();
        }
    }
}
