/*
 * Derives a beast's combat, movement and economy stats from its saved data in one pass. Compute
 * looks up the species, the armor and up to five equipped parts in the Catalog and sums their flat
 * bonuses. It then applies level, sync, evolution, potential, trait, talents, evolution route,
 * commander bonuses and element infusions as successive additions and multipliers. Most steps
 * scale values written by earlier ones, so moving a block changes the results. Commander bonuses
 * apply only when Commander.IsMine reports the beast as the player's.
 */
using UnityEngine;

namespace MecaBestias
{
    public struct BeastStats
    {
        public float maxHp;
        public float defense;
        public float speed;
        public float turn;
        public float maxEnergy;
        public float regen;
        public float firepower;
        public float jump;
        public float capacity;
        public float weight;
        public float size;
        /// <summary>
        /// Ends in the range 0.4 to 1 and multiplies speed directly, while turn takes only 60% of
        /// the drop through Lerp.
        /// </summary>
        public float overweightPenalty;     // 1 = sin penalización

        /// <summary>
        /// Compares against the final capacity, which includes the de_pesado talent added after the
        /// speed penalty has already been computed.
        /// </summary>
        public bool Overweight { get { return weight > capacity; } }

        /// <summary>
        /// Adds one to the matching counter for codes 1, 2 or 3; any other code, including 0,
        /// counts nothing.
        /// </summary>
        static void CountInfusion(ref BeastStats s, int inf)
        {
            if (inf == 1) s.infAmber++; else if (inf == 2) s.infMagma++; else if (inf == 3) s.infFrost++;
        }

        /// <summary>
        /// Compute falls back to the part w_pulse_1 when the equipped weapon id is not found, so
        /// this is non-null as long as the catalog holds that part.
        /// </summary>
        public PartDef weapon;       // arma activa
        /// <summary>
        /// Holds whichever weapon is not active; it is null when no second weapon is equipped.
        /// </summary>
        public PartDef weapon2;      // arma secundaria
        public float fireRateMult;
        public float shotCostMult;
        public float critChance;
        public float specialMult;
        public float fury;
        public float selfRepair;
        public float dmgReduction;   // % reducción
        public bool lastStand;
        public bool lavaImmune;
        /// <summary>
        /// Raw totals over all parts and the armor; the stat effects cap each element at 2, but
        /// these fields keep the uncapped counts.
        /// </summary>
        public int infAmber, infMagma, infFrost;   // infusiones de las piezas equipadas
        public float boostCostMult;
        public float cooldownMult;
        public float syncMult;
        public float xpMult;

        public static BeastStats Compute(BeastData d)
        {
            // Species and armor are dereferenced without null checks, while the second weapon,
            // engine, plate and generator may be missing.
            SpeciesDef sp = Catalog.GetSpecies(d.speciesId);
            ArmorDef ar = Catalog.GetArmor(d.armorId);
            PartDef w = Catalog.GetPart(d.weaponId) ?? Catalog.GetPart("w_pulse_1");
            PartDef w2 = string.IsNullOrEmpty(d.weapon2Id) ? null : Catalog.GetPart(d.weapon2Id);
            // The second weapon becomes active only when activeWeapon is 1 and that weapon exists;
            // otherwise the first weapon is used.
            PartDef act = d.activeWeapon == 1 && w2 != null ? w2 : w;
            PartDef eng = Catalog.GetPart(d.engineId);
            PartDef plt = Catalog.GetPart(d.plateId);
            PartDef gen = Catalog.GetPart(d.generatorId);

            // Level 1 gives lvl 0, so every level term vanishes; at level 11 the HP growth factor
            // is 1 + 0.08 × 10 = 1.8.
            float lvl = d.level - 1f;
            // Sync is read on a 0 to 100 scale and clamped, so values above 100 add nothing.
            float sync = Mathf.Clamp01(d.sync / 100f);
            float evoMul = d.evolved ? 1.35f : 1f;

            BeastStats s = new BeastStats { weapon = act, weapon2 = (act == w ? w2 : w) };
            float bonusHp = 0, bonusDef = 0, bonusSpd = 0, bonusEng = 0, bonusReg = 0;
            foreach (PartDef pd in new PartDef[] { w, w2, eng, plt, gen })
                if (pd != null) { bonusHp += pd.hp; bonusDef += pd.defense; bonusSpd += pd.speedBonus; bonusEng += pd.energy; bonusReg += pd.regen; }
            bonusHp += ar.hpFlat;
            bonusSpd += ar.speedAdd;

            s.maxHp = (sp.hp * (1 + 0.08f * lvl) + bonusHp) * ar.hpMult * evoMul;
            s.defense = Mathf.Max(0f, sp.defense + bonusDef + ar.defenseAdd + lvl * 0.5f + (d.evolved ? 8f : 0f));
            s.capacity = sp.capacity + lvl * 1.5f + (d.evolved ? 10f : 0f) + Talents.Value(d, "de_carga");
            // The first weapon is counted unconditionally, which relies on the fallback lookup
            // above.
            s.weight = w.weight + (w2 != null ? w2.weight : 0f) + (eng != null ? eng.weight : 0f) + (plt != null ? plt.weight : 0f) + (gen != null ? gen.weight : 0f) + ar.weight;

            // Bonos de mando: solo modifican a quien ya es tuyo.
            PlayerProfile own = Commander.IsMine(d) ? GameManager.Instance.Profile : null;
            float archSpd = ar.speedMult, archTurn = ar.turnMult;
            if (own != null)
            {
                s.capacity = (s.capacity + Commander.CapacityAdd(own)) * Commander.CapacityMult(own);
                s.weight *= Commander.WeightMult(own);
                // mc_blindaje: reduce a la mitad la penalización de la armadura
                if (Commander.Has(own, "mc_blindaje"))
                {
                    // Halves the shortfall below 1: a multiplier of 0.8 becomes 1 − 0.2 × 0.5 =
                    // 0.9, while multipliers of 1 or more stay unchanged.
                    if (archSpd < 1f) archSpd = 1f - (1f - archSpd) * 0.5f;
                    if (archTurn < 1f) archTurn = 1f - (1f - archTurn) * 0.5f;
                }
            }

            s.speed = sp.speed * (1 + 0.012f * lvl) * (1 + bonusSpd) * archSpd * (1 + 0.1f * sync) * (d.evolved ? 1.1f : 1f)
                      * (1f + Talents.Sum(d, "mo_servos", "mo_zancada"));
            s.turn = sp.turn * archTurn * (1 + Talents.Value(d, "mo_salto") / 3f);

            // Penalización por sobrecarga
            s.overweightPenalty = 1f;
            // The threshold is capacity raised by the commander's free-overweight share, but the
            // excess below is divided by the plain capacity, with a floor of 1.
            float overweightFrom = s.capacity * (1f + (own != null ? Commander.FreeOverweight(own) : 0f));
            if (s.weight > overweightFrom)
            {
                // Example: capacity 50, no free share, weight 60 gives over = 10 / 50 = 0.2 and
                // penalty = 1 − 0.2 × 1.5 = 0.7. Turn is then scaled by Lerp(1, 0.7, 0.6) = 0.82.
                float over = (s.weight - overweightFrom) / Mathf.Max(1f, s.capacity);
                s.overweightPenalty = Mathf.Clamp(1f - over * 1.5f * (own != null ? Commander.OverweightMult(own) : 1f), 0.4f, 1f);
            }
            s.speed *= s.overweightPenalty;
            s.turn *= Mathf.Lerp(1f, s.overweightPenalty, 0.6f);

            s.maxEnergy = (sp.energy + bonusEng) * evoMul;
            s.regen = sp.regen + bonusReg;

            float weaponTypeMul = 1f;
            // Only the active weapon's type picks up the armor's rail or missile bonus.
            if (act.weaponType == WeaponType.Rail) weaponTypeMul += ar.railBonus;
            if (act.weaponType == WeaponType.Missile) weaponTypeMul += ar.missileBonus;
            s.firepower = sp.firepower * (1 + 0.07f * lvl) * ar.fireMult * (1 + 0.15f * sync) * evoMul * weaponTypeMul;
            s.jump = sp.jump * (d.evolved ? 1.15f : 1f);
            s.size = sp.size * (d.evolved ? 1.25f : 1f);

            // Applied after the evolution multiplier, so potential compounds with it.
            s.maxHp *= 1f + d.potential;       // lo criado con cuidado aguanta más
            s.firepower *= 1f + d.potential;   // y pega más

            // Rasgo de la bestia.
            switch (d.Trait)
            {
                case EnemyTrait.Agil:    s.speed *= 1.25f; s.turn *= 1.15f; break;
                case EnemyTrait.Blindada: s.defense += 12f; break;
                case EnemyTrait.Pesada:  s.maxHp *= 1.35f; s.speed *= 0.88f; s.size *= 1.15f; break;
            }

            // Talentos ofensivos y defensivos.
            s.firepower *= 1f + Talents.Sum(d, "of_calibre", "of_canon", "of_cazador");   // potencia
            s.fireRateMult = 1f + Talents.Sum(d, "of_gatillo", "of_rafaga");
            s.shotCostMult = 1f - Talents.Sum(d, "of_eficiencia", "of_ahorro");
            bool letalOn = Talents.Rank(d, "of_letal") > 0;
            s.critChance = Talents.Sum(d, "of_critico", "of_perforar") + (letalOn ? 0.05f : 0f) + act.critBonus;
            s.specialMult = 1f + Talents.Sum(d, "of_especial", "of_sobrecarga");
            // of_letal adds to fury only when of_furia already gives a positive value.
            s.fury = Talents.Value(d, "of_furia"); if (s.fury > 0) s.fury += Talents.Value(d, "of_letal");
            s.maxHp *= 1f + Talents.Sum(d, "de_placas", "de_coraza", "de_bastion");
            if (own != null && own.IsCompanion(d.uid)) s.maxHp *= 1f + Commander.CompanionCourage(own);
            s.defense += Talents.Sum(d, "de_absorcion", "de_reactivo");
            // de_campo counts only when de_reparacion is above zero.
            s.selfRepair = Talents.Value(d, "de_reparacion") > 0 ? Talents.Sum(d, "de_reparacion", "de_campo") : 0f;
            s.dmgReduction = Talents.Sum(d, "de_reduccion", "de_adaptativo", "de_inquebrantable");
            // The route goes after the talents, which set crit and damage reduction outright.
            EvoRoutes.Apply(ref s, d);
            s.lastStand = Talents.Rank(d, "de_ultima") > 0;
            // Added after the overweight penalty, so it raises capacity without easing the speed
            // and turn reduction already applied.
            s.capacity += Talents.Value(d, "de_pesado");

            // Talentos de movimiento: impulso, energía y salto
            s.boostCostMult = Mathf.Max(0.1f, 1f - Talents.Sum(d, "mo_turbo", "mo_turbolargo") - (own != null ? Commander.BoostCostCut(own) : 0f));
            float eMul = 1f + Talents.Sum(d, "mo_generador", "mo_reactor");
            // The commander multiplier scales only max energy, while eMul below scales both max
            // energy and regen.
            if (own != null) s.maxEnergy *= Commander.EnergyMult(own);
            s.maxEnergy *= eMul; s.regen *= eMul;
            s.jump *= 1f + Talents.Sum(d, "mo_salto", "mo_resorte");
            s.cooldownMult = 1f - Talents.Sum(d, "mo_enfriamiento", "mo_frio");
            {
                // Ramas de no batalla
                float sy = Talents.Value(d, "mo_vinculo");
                s.syncMult = 1f + sy + Talents.Value(d, "mo_conexion");
                s.xpMult = 1f + sy * 0.5f + Talents.Value(d, "mo_maestria");
            }

            foreach (PartDef pd in new PartDef[] { w, w2, eng, plt, gen }) if (pd != null) { CountInfusion(ref s, pd.infusion); CountInfusion(ref s, pd.infusion2); CountInfusion(ref s, pd.infusion3); }
            CountInfusion(ref s, ar.infusion); CountInfusion(ref s, ar.infusion2); CountInfusion(ref s, ar.infusion3);

            // Infusiones — tope 2: ámbar · magma · escarcha
            int ai = Mathf.Min(s.infAmber, 2), am = Mathf.Min(s.infMagma, 2), af = Mathf.Min(s.infFrost, 2);
            GameManager gmI = GameManager.Instance;
            // Unlike the bonuses gated by own, this multiplier is read from the current profile
            // for any beast whenever a GameManager exists.
            float elemMulI = gmI != null ? Commander.ElementMult(gmI.Profile) : 1f;
            s.maxHp *= 1f + 0.1f * ai * elemMulI; s.defense += 4f * ai * elemMulI;   // amber
            s.firepower *= 1f + 0.1f * am * elemMulI;   // magma
            // A single magma infusion is enough, and so is the commander node ex_todo on an owned
            // beast.
            s.lavaImmune = am > 0 || (own != null && Commander.Has(own, "ex_todo"));
            if (own != null) s.jump *= 1f + Commander.Value(own, "ex_salto");
            s.maxEnergy *= 1f + 0.15f * af * elemMulI;            // frost: +15% energía
            s.regen *= 1f + 0.15f * af * elemMulI;
            // With two frost infusions and a multiplier of 1, the fire rate is scaled by 1.16.
            s.fireRateMult *= 1f + 0.08f * af * elemMulI;

            return s;
        }

    }
}
