using UnityEngine;

namespace MecaBestias
{
    public static class Progression
    {
        /// <summary>
        /// Indexed by purity 1..MaxPurity. Index 0 is never read because every lookup clamps to at
        /// least 1. Purity 4 caps level at 30, and purity 11 at 100.
        /// </summary>
        static readonly int[] LevelCaps = { 10, 10, 15, 20, 30, 40, 50, 60, 70, 80, 90, 100 };
        public const int MaxPurity = 11;
        public const int WorldMaxLevel = 100;   // techo final del mundo
        public const int Purity7Rust = 40;
        public const int WildMaxLevel = 30;
        public const int WildXpGap = 5;
        public const float SpecialSync = 50f, OverdriveSync = 100f;   // umbrales de sincronía
        public const int EvolveLevel = 15, EvolveCredits = 5000;
        /// <summary>
        /// Lower-level beasts always qualify. A beast 5 or more levels above the wild one gets
        /// nothing, so level 20 against wild 15 returns false.
        /// </summary>
        public static bool WildGivesXp(int beastLevel, int wildLevel)
        {
            return (beastLevel - wildLevel) < WildXpGap;
        }
        public const int NoviceRepairUntil = 12;
        public const int AwakenLevel = 40, AwakenRank = 4, AwakenBond = 10, AwakenBondCrypts = 1;
        public const int AwakenAncientCores = 3, AwakenCredits = 25000, AwakenFragments = 40;
        public const float AwakenFailSync = 50f;
        public const int AwakenFailBond = 2;
        public const float PotentialMax = 0.15f;
        /// <summary>Nivel maximo segun la pureza actual del arancel (curva de caps).</summary>
        public static int MaxLevel(BeastData d) { return LevelCaps[Mathf.Clamp(d.purity, 1, MaxPurity)]; }
        /// <summary>Nivel máximo que permite un arancel dado.</summary>
        public static int CapAt(int purity) { return LevelCaps[Mathf.Clamp(purity, 1, MaxPurity)]; }
        /// <summary>Menor arancel que permite un nivel.</summary>
        public static int PurityFor(int level)
        {
            for (int p = 1; p <= MaxPurity; p++)
                if (LevelCaps[p] >= level) return p;
            return MaxPurity;
        }
        /// <summary>XP para pasar del nivel dado al siguiente.</summary>
        public static float XpToNext(int level)
        {
            // Hasta 49 sigue la curva base; desde 50 crece un 3% por nivel sobre la del 49.
            if (level >= 50) return Mathf.Round(XpBase(49) * (1f + 0.03f * (level - 49)));
            return Mathf.Round(XpBase(level));
        }
        static float XpBase(int level)
        {
            float xp = 80f * Mathf.Pow(level, 1.35f);
            if (level > 25) xp *= 1f + 0.35f * (level - 25);
            return xp;
        }
        /// <summary>Coste en fragmentos del salto de pureza.</summary>
        public static int PurityCostFragments(int purity)
        {
            // Any other purity, including MaxPurity, gets 9999.
            switch (purity) { case 1: return 4; case 2: return 10; case 3: return 20; case 4: return 35; case 5: return 50; case 6: return 70; case 7: return 90; case 8: return 120; case 9: return 160; case 10: return 200; default: return 9999; }
        }
        public static int PurityCostCredits(int purity)
        {
            switch (purity) { case 1: return 1000; case 2: return 3000; case 3: return 8000; case 4: return 20000; case 5: return 50000; case 6: return 100000; case 7: return 150000; case 8: return 220000; case 9: return 320000; case 10: return 450000; default: return 999999; }
        }
        public static int PurityCostRust(int purity) { return purity == 6 ? Purity7Rust : 0; }
        /// <summary>
        /// Only the steps from purity 6 to 10 use region materials, at index 0..4. The amount is 40
        /// plus 10 per step above 6: purity 6 needs 40, purity 10 needs 80.
        /// </summary>
        public static int PurityMatIndex(int purity) { return purity >= 6 && purity < MaxPurity ? purity - 6 : -1; }
        public static int PurityCostMat(int purity) { return purity < 6 || purity >= MaxPurity ? 0 : 40 + 10 * (purity - 6); }

        /// <summary>
        /// One unit per started 1000 credits, never below 2. 1500 gives 2 and 4200 gives 5.
        /// </summary>
        public static int ShadowRepairPrice(int credits) { return Mathf.Max(2, Mathf.CeilToInt(credits / 1000f)); }
        // ---------- Coste de reparación ----------
        public static int RepairCost(BeastData d)
        {
            SpeciesDef sp = Catalog.GetSpecies(d.speciesId);
            float missing = 1f - Mathf.Clamp01(d.hpFraction);
            float valorNivel = d.level * 20f + 0.8f * d.level * d.level;
            float cmdMult = Commander.IsMine(d) ? Commander.RepairCostMult(GameManager.Instance.Profile) : 1f;
            return Mathf.CeilToInt(missing * (sp.price * 0.2f + valorNivel) * Town.RepairMult() * NoviceRepairMult(d.level) * cmdMult);
        }
        /// <summary>Precio de la siguiente compra de esta especie: crece con los ejemplares
        /// ya comprados de ella y con el total de compras.</summary>
        public static int BuyPrice(PlayerProfile p, SpeciesDef sp)
        {
            if (p.boughtSpecies == null) p.boughtSpecies = new System.Collections.Generic.List<string>();
            int fromEsta = 0;
            foreach (string speciesId in p.boughtSpecies) if (speciesId == sp.id) fromEsta++;
            int bought = p.boughtSpecies.Count + 1;                 // contando la de esta compra
            float f = bought <= 5 ? 1f : (bought == 6 ? 1.5f : (bought == 7 ? 2f : (bought == 8 ? 2.5f : bought - 5f)));  // 1,1,1,1,1,1.5,2,2.5,4,5…
            return Mathf.RoundToInt(sp.price * (fromEsta + 1) * f);
        }

        /// <summary>
        /// Flat 0.4 up to level 5, then linear up to 1 at level 12. Level 9 gives about 0.74.
        /// </summary>
        public static float NoviceRepairMult(int level)
        {
            if (level <= 5) return 0.4f;
            if (level >= NoviceRepairUntil) return 1f;
            return Mathf.Lerp(0.4f, 1f, (level - 5f) / 7f);
        }

        // ---------- Despertar ----------
        public static void AwakenAttemptCost(PlayerProfile p, bool reroute, out int credits, out int fragments)
        {
            // A null profile pays full price. Spec 3 pays 70%, so a normal attempt costs 17500
            // credits and 28 fragments.
            float f = p != null && p.spec == (int)Commander.Spec.Domador ? 0.7f : 1f;
            credits = Mathf.RoundToInt((reroute ? 3000 : AwakenCredits) * f);
            fragments = Mathf.RoundToInt((reroute ? 12 : AwakenFragments) * f);
        }
        /// <summary>
        /// Checks run in this order and the first failure supplies the message. Nothing is spent
        /// here. p must not be null.
        /// </summary>
        public static bool CanEvolve(BeastData d, PlayerProfile p, out string reason)
        {
            if (d.evolved) { reason = L.T("Ya despertó."); return false; }
            if (d.level < AwakenLevel) { reason = L.T("Requiere nivel ") + AwakenLevel + L.T(" (núcleo purificado)."); return false; }
            if (Ranks.Rank(p) < AwakenRank) { reason = L.T("Requiere rango ") + Ranks.Names[AwakenRank] + "."; return false; }
            if (d.bondDungeons < AwakenBond || d.bondCrypts < AwakenBondCrypts) { reason = L.T("Vínculo: ") + d.bondDungeons + "/" + AwakenBond + L.T(" mazmorras con ella desplegada (") + Mathf.Min(d.bondCrypts, AwakenBondCrypts) + L.T("/1 Cripta)."); return false; }
            if (d.sync < OverdriveSync) { reason = L.T("Requiere sincronía 100%."); return false; }
            if (p.resonantCores < 1) { reason = L.T("Requiere 1 Núcleo Resonante (solo lo suelta el Guardián de la Cripta)."); return false; }
            if (p.ancientCores < AwakenAncientCores) { reason = L.T("Requiere ") + AwakenAncientCores + L.T(" Núcleos Antiguos."); return false; }
            int cCr, cFrag; AwakenAttemptCost(p, false, out cCr, out cFrag);
            if (p.credits < cCr || p.fragments < cFrag) { reason = L.T("Cada intento cuesta ") + cCr + L.T(" créditos y ") + cFrag + L.T(" fragmentos."); return false; }
            reason = ""; return true;
        }
        // ---------- Fusión ----------
        /// <summary>Potencial que aporta el donante: más cuanto mejor haya sido criado.</summary>
        public static float FusionGain(BeastData donor)
        {
            // Rounded to hundredths. Donor potential 0 gives
            // 0.05, and potential 0.15 gives 0.08.
            return Mathf.Round((0.02f + 0.2f * (donor.potential + PotentialMax)) * 100f) / 100f;
        }
        /// <summary>XP total de toda la trayectoria de un ejemplar: lo ya
        /// reunido en su nivel actual, más todo el que necesitaba para
        /// alcanzarlo.</summary>
        public static float TotalXp(BeastData d)
        {
            // A beast at level 3 with 10 xp has 10 plus XpToNext(1) plus XpToNext(2).
            float total = d.xp;
            for (int l = 1; l < d.level; l++) total += XpToNext(l);
            return total;
        }
        /// <summary>XP vertida al fundir: el 40% de la trayectoria completa
        /// del donante, no solo su XP suelta de nivel actual.</summary>
        public static float FusionXp(BeastData donor)
        {
            return Mathf.Round(TotalXp(donor) * 0.4f);
        }
        /// <summary>
        /// 150 plus 30 per level, so a level-20 target costs 750.
        /// </summary>
        public static int FusionCost(BeastData target) { return 150 + 30 * target.level; }
        /// <summary>
        /// The same instance cannot be both target and donor. Level caps and credit cost are not
        /// checked here.
        /// </summary>
        public static bool CanFuse(BeastData target, BeastData donor, out string reason)
        {
            if (target == null || donor == null || target == donor) { reason = L.T("Elige otra bestia."); return false; }
            if (target.speciesId != donor.speciesId) { reason = L.T("Solo se fusionan bestias de la misma especie."); return false; }
            reason = ""; return true;
        }

        // ---------- XP ----------
        public static int AddXp(BeastData d, float amount)
        {
            int gained = 0;
            int cap = MaxLevel(d);
            if (d.level >= cap) { d.xp = 0f; return 0; }
            d.xp += amount;
            while (d.level < cap && d.xp >= XpToNext(d.level)) { d.xp -= XpToNext(d.level); d.level++; gained++; }
            if (d.level >= cap) d.xp = 0f;
            return gained;
        }
    }
}
