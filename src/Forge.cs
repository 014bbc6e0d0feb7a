/*
 * Generates random forged items (weapons, engines, plates, generators and armor) at six rarity
 * levels, prices forging, and turns stored items into the definitions the game uses. A forge rolls
 * a rarity with pity and a luck bonus. Create or CreateArmor then sets level-scaled base stats,
 * draws distinct affixes from a per-slot pool, rounds the stats and names the item. Every random
 * draw for one item goes through a shared loot ticket: the first draw takes a ticket from
 * CloudSave and seeds a generator from it, and EndItem reports the outcome with the recorded mode,
 * minimum, pity, bonus and limit before clearing that state. Without a ticket, draws fall back to
 * Unity's random. Resolve and ResolveArmor build PartDef and ArmorDef values from items in the
 * current profile and cache them by id until Forget or ClearCaches drops them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Forja: armas y partes aleatorias con seis rarezas y claves fijas (Común → Mítica).</summary>
    public static class Forge
    {
        /// <summary>Probabilidad de forja al azar: 50% Común · 27% Poco común · 14% Rara · 6,5% Épica · 2,2% Legendaria · 0,3% Mítica.</summary>
        public static readonly float[] Chances = { 0.50f, 0.27f, 0.14f, 0.065f, 0.022f, 0.003f };

        /// <summary>Costes de clave: multiplican el COSTE base de la forja al azar.</summary>
        public static readonly int[] GuaranteeMult = { 1, 3, 5, 10, 15, 20 }; // Com · PoCom · Rara · Épica · Leg · Mít

        /// <summary>Multiplicador de estadísticas por rareza respecto a la Común.</summary>
        public static readonly float[] StatMult = { 1f, 1.12f, 1.25f, 1.45f, 1.7f, 2f };

        /// <summary>Nº de prefijos por rareza (Común=0).</summary>
        public static readonly int[] AffixCount = { 0, 1, 1, 2, 2, 3 };

        /// <summary>Bases de armadura que puede sacar la forja.</summary>
        public static readonly string[] ArmorBases = { "asalto", "viento", "bastion", "vigia" };

        /// <summary>
        /// Display names indexed by affix id 0 to 10. The same ids index AffixDesc, the numbers in
        /// AffixPools and the cases in ApplyAffixes, so all four must stay in step.
        /// </summary>
        private static readonly string[] AffixNames =
        {
            L.T("Preciso"), L.T("Rápido"), L.T("Eficiente"), L.T("Pesado"), L.T("Ligero"),
            L.T("de Largo alcance"), L.T("Turbo"), L.T("Reforzado"), L.T("Vital"), L.T("Sobrecargado"),
            L.T("Regenerativo")
        };

        /// <summary>
        /// Text shown after each affix name by AffixText, in affix id order. The percentages here
        /// are only text; the actual effect is applied in ApplyAffixes.
        /// </summary>
        private static readonly string[] AffixDesc =
        {
            L.T("+8% probabilidad de crítico"), L.T("+15% cadencia"), L.T("-25% energía por disparo"),
            L.T("+20% daño, +30% peso"), L.T("-40% peso"), L.T("+30% alcance y velocidad de proyectil"),
            L.T("+6% velocidad"), L.T("+defensa extra"), L.T("+vida extra"),
            L.T("+energía máxima extra"), L.T("+regeneración de energía extra")
        };

        // Bonos disponibles según tipo de parte (índice = PartSlot): 0 crítico · 1 cadencia · 2 coste energía · 3 daño↔peso · 4 peso ·
        // 5 alcance y velocidad de proyectil · 6 velocidad · 7 defensa · 8 vida · 9 energía · 10 regeneración.
        // Armas no llevan prefijos de defensa/vida/energía.
        private static readonly int[][] AffixPools =
        {
            new[] { 0, 1, 2, 3, 4, 5 },  // Weapon
            new[] { 4, 6, 7, 9 },        // ligero, velocidad, defensa, energía
            new[] { 4, 7, 8, 10 },       // ligero, defensa, vida, regeneración
            new[] { 4, 6, 9, 10 },       // ligero, velocidad, energía, regeneración
            new[] { 4, 6, 7, 8 }         // Armor: ligero, velocidad, defensa y vida
        };

        /// <summary>
        /// Resolved non-armor definitions keyed by item id ("f:" + uid). Resolve builds the
        /// entries, and they stay until Forget, ClearCaches or ResetStatics removes them.
        /// </summary>
        private static readonly Dictionary<string, PartDef> partCache = new Dictionary<string, PartDef>();

        public static string SlotItemName(PartSlot s, WeaponType t)
        {
            // Engine, Plate and Generator get fixed names. Any other slot, Weapon included, is
            // named after the weapon type, so t only matters for weapons.
            switch (s)
            {
                case PartSlot.Engine:
                    return L.T("Motor");
                case PartSlot.Plate:
                    return L.T("Blindaje");
                case PartSlot.Generator:
                    return L.T("Generador");
                default:
                    return TypeName(t);
            }
        }

        public static string RarityName(Rarity r)
        {
            switch (r)
            {
                case Rarity.Comun:
                    return L.T("Común");
                case Rarity.PocoComun:
                    return L.T("Poco común");
                case Rarity.Rara:
                    return L.T("Rara");
                case Rarity.Epica:
                    return L.T("Épica");
                case Rarity.Legendaria:
                    return L.T("Legendaria");
                // The default branch covers Mítica and any value outside the first five rarities.
                default:
                    return L.T("Mítica");
            }
        }

        public static Color RarityColor(Rarity r)
        {
            switch (r)
            {
                // Colors are RGB with alpha 1 and follow the order of RarityName: light grey,
                // green, blue, purple, orange, and a red-pink for Mítica and anything else.
                case Rarity.Comun:
                    return new Color(0.82f, 0.84f, 0.86f);
                case Rarity.PocoComun:
                    return new Color(0.4f, 0.95f, 0.45f);
                case Rarity.Rara:
                    return new Color(0.35f, 0.65f, 1f);
                case Rarity.Epica:
                    return new Color(0.78f, 0.45f, 1f);
                case Rarity.Legendaria:
                    return new Color(1f, 0.62f, 0.15f);
                default:
                    return new Color(1f, 0.3f, 0.45f);
            }
        }

        public static string TypeName(WeaponType t)
        {
            switch (t)
            {
                case WeaponType.Laser:
                    return L.T("Láser Gemelo");
                case WeaponType.Missile:
                    return L.T("Lanzamisiles");
                case WeaponType.Rail:
                    return L.T("Cañón de Riel");
                // The default name covers Pulse and every other type value, None included.
                default:
                    return L.T("Cañón de Pulso");
            }
        }

        /// <summary>Nivel mínimo para que la forja saque cada tipo de arma.</summary>
        public static int TypeMinLevel(WeaponType t)
        {
            // Pulse and any unlisted type are available from level 1. RandomItem uses these
            // thresholds to filter which weapon types it may create.
            switch (t)
            {
                case WeaponType.Laser:
                    return 2;
                case WeaponType.Missile:
                    return 5;
                case WeaponType.Rail:
                    return 8;
                default:
                    return 1;
            }
        }

        public static int BaseScrap(int level)
        {
            // Linear in level: level 1 gives 25 scrap and level 10 gives 70, before the key
            // multiplier and Town.ForgeMult.
            return 20 + 5 * level;
        }

        public static int BaseCredits(int level)
        {
            // Level 1 gives 200 credits and level 10 gives 650.
            return 150 + 50 * level;
        }

        public static int ScrapCost(int level, int mult)
        {
            // mult is a GuaranteeMult entry, or 1 for a random forge. The town factor is applied
            // before rounding to a whole amount.
            return Mathf.RoundToInt(BaseScrap(level) * mult * Town.ForgeMult());
        }

        public static int CreditCost(int level, int mult)
        {
            return Mathf.RoundToInt(BaseCredits(level) * mult * Town.ForgeMult());
        }

        /// <summary>Encarecimiento por forjas repetidas (guaranteed &lt; 0 = forja al azar).</summary>
        public static float Escalation(PlayerProfile p, int guaranteed)
        {
            // Without a profile no escalation applies.
            if (p == null)
            {
                return 1f;
            }
            // Random forges grow linearly with the number of past random forges, capped by the
            // Commander value. For example, a step of 0.05 after 10 forges gives 1.5 unless the
            // cap is lower.
            if (guaranteed < 0)
            {
                return Mathf.Min(Commander.EscalationCap(p), 1f + Commander.EscalationStep(p) * p.forgeRandomCount);
            }
            // A missing or short counts array means no key forge has been counted at full size.
            // Returning 1 keeps the index below in range; CountForge grows the array on the next
            // key forge.
            if (p.forgeGuaranteedCount == null || p.forgeGuaranteedCount.Length < GuaranteeMult.Length)
            {
                return 1f;
            }
            // Key forges escalate 5% per earlier key forge of the same rarity, capped at triple: 4
            // earlier Épica keys give 1.2, and 40 or more give 3.
            return Mathf.Min(3f, 1f + 0.05f * p.forgeGuaranteedCount[guaranteed]);
        }

        public static void Costs(PlayerProfile p, int level, int guaranteed, out int scrap, out int credits)
        {
            // A negative guaranteed means a random forge at base cost; 0 to 5 picks the key rarity
            // multiplier. Example: a level 10 Épica key costs 70 × 10 = 700 scrap before the Town,
            // escalation and Commander factors.
            int mult = guaranteed < 0 ? 1 : GuaranteeMult[guaranteed];
            float esc = Escalation(p, guaranteed);
            // Rounding happens twice, once inside ScrapCost and again after escalation and the
            // Commander multiplier. The result can therefore differ by one from a single rounding
            // of the full product.
            scrap = Mathf.RoundToInt(ScrapCost(level, mult) * esc * Commander.ScrapCostMult(p));
            credits = Mathf.RoundToInt(CreditCost(level, mult) * esc * Commander.CreditCostMult(p));
        }

        public static void CountForge(PlayerProfile p, int guaranteed)
        {
            // Call this after a forge is paid so that Escalation raises the next price. p is
            // dereferenced without a null check. Random forges share one counter whatever rarity
            // they produced.
            if (guaranteed < 0)
            {
                p.forgeRandomCount++;
                return;
            }
            // A missing or shorter array is replaced by one with a slot per rarity, with the
            // existing counts copied in, so the increment below stays in range.
            if (p.forgeGuaranteedCount == null || p.forgeGuaranteedCount.Length < GuaranteeMult.Length)
            {
                int[] counts = new int[GuaranteeMult.Length];
                if (p.forgeGuaranteedCount != null)
                {
                    Array.Copy(p.forgeGuaranteedCount, counts, p.forgeGuaranteedCount.Length);
                }
                p.forgeGuaranteedCount = counts;
            }
            // These per-rarity counts are what Escalation reads for key forges.
            p.forgeGuaranteedCount[guaranteed]++;
        }

        public static int SalvageValue(ForgedWeapon w)
        {
            // Half the scrap base times the key multiplier for the item's rarity, never below 3. A
            // level 2 Común gives 30 × 1 × 0.5 = 15; a level 2 Mítica gives 30 × 20 × 0.5 = 300.
            return Mathf.Max(3, Mathf.RoundToInt(BaseScrap(w.level) * GuaranteeMult[w.rarity] * 0.5f));
        }

        /// <summary>Rareza al azar según la tabla (0 Común…5 Mítica), con pity hacia Épica.</summary>
        public static Rarity RollRarity(ref int pity)
        {
            // The profile may be null. It is only passed to the Commander helpers for the luck
            // bonus and the pity limit.
            GameManager gm = GameManager.Instance;
            PlayerProfile p = gm != null ? gm.Profile : null;
            // La tirada sale del ticket de la nube si lo hay; si no, del azar local.
            double raw = RollU("forja", 0, pity);
            // RollU must run first. It may close a pending ticket, which resets tkBono and tkLim,
            // so they are written only afterwards to be reported with this roll.
            tkBono = Commander.RarityBonusPct(p);   // bonus de suerte
            tkLim = Commander.PityLimit(p);
            // pity counts rolls since the last Épica or better and is incremented before the
            // check. With a limit of 40, the 40th roll in a row without Épica is forced to Épica.
            pity++;
            // The luck bonus shifts the uniform roll toward 1 before the table lookup. The ticket
            // keeps the pity from before the increment in tkPity.
            Rarity r = TableRarity(WithBonus(raw, tkBono));
            if (pity >= tkLim && r < Rarity.Epica)
            {
                r = Rarity.Epica;   // pity: garantía de Épica
            }
            // Any natural or forced Épica, Legendaria or Mítica resets the counter to 0.
            if (r >= Rarity.Epica)
            {
                pity = 0;
            }
            return r;
        }

        /// <summary>Forja de armadura a partir de su base (asalto/viento/bastion/vigia).</summary>
        public static ForgedWeapon CreateArmor(string baseId, Rarity rarity, int level)
        {
            // Level is clamped to 1–100, and tl counts levels above 1, so a level 1 item gets only
            // its base values.
            level = Mathf.Clamp(level, 1, 100);
            float tl = level - 1;
            ArmorDef db = Catalog.GetArmor(baseId);
            // Rarity here only lightens the armor: wmult falls from 1 at Común to 0.75 at Mítica
            // (1 − 1 × 0.25). ResolveArmor applies the other rarity gains later.
            float mult = StatMult[(int)rarity];
            float wmult = 1f - (mult - 1f) * 0.25f;
            // Stored defense is only the level part (0.3 per level above 1, so 3 at level 11),
            // plus any Reforzado affix. ResolveArmor adds it to the base armor's defenseAdd.
            ForgedWeapon w = new ForgedWeapon
            {
                uid = NewUid(),
                slot = (int)PartSlot.Armor,
                armorBase = baseId,
                rarity = (int)rarity,
                level = level,
                weight = db.weight * wmult,
                defense = 0.3f * tl
            };
            ApplyAffixes(w, PartSlot.Armor, rarity, tl);
            Round(w);
            // The name uses only the first affix drawn; AffixText lists all of them.
            w.name = L.T("Armadura ") + db.name + (w.affixes.Count > 0 ? " " + AffixNames[w.affixes[0]] : "");
            // EndItem reports the finished armor against the open ticket, if any, and clears the
            // ticket state for the next item.
            EndItem(w);
            return w;
        }

        /// <summary>
        /// Resolved armor definitions keyed by item id. ResolveArmor fills it, and Forget,
        /// ClearCaches or ResetStatics removes entries.
        /// </summary>
        private static readonly Dictionary<string, ArmorDef> armorCache = new Dictionary<string, ArmorDef>();

        /// <summary>ArmorDef efectivo de una armadura base de la forja (rareza y prefijos ya aplicados).</summary>
        public static ArmorDef ResolveArmor(string id)
        {
            // A cached entry is returned unchanged, so later edits to the stored item only show
            // after Forget or ClearCaches removes it.
            if (armorCache.TryGetValue(id, out ArmorDef cached))
            {
                return cached;
            }
            GameManager gm = GameManager.Instance;
            // Only items in the current GameManager profile resolve. Ids without the "f:" prefix,
            // unknown ids and non-armor items give null.
            ForgedWeapon w = Find(gm != null ? gm.Profile : null, id);
            if (w == null || !w.IsArmor)
            {
                return null;
            }
            ArmorDef db = null;
            // The loop does not stop at a match, so if two catalog armors share an id the last one
            // is used.
            foreach (ArmorDef a in Catalog.Armors)
            {
                if (a.id == w.armorBase)
                {
                    db = a;
                }
            }
            if (db == null)
            {
                return null;
            }
            float s = StatMult[w.rarity] - 1f;  // s=0 Común · 0,12 Poco común · 0,25 Rara · 0,45 Épica · 0,7 Legendaria · 1 Mítica
            // Multipliers go through Improve with s. At Mítica a base speedMult of 1.2 becomes 1.4
            // and one of 0.8 becomes 0.9. A positive defenseAdd of 5 becomes 10, a negative −4
            // shrinks to −2, and the item's own defense is added afterwards. hpFlat and speedAdd
            // come only from the Vital and Turbo affixes.
            ArmorDef adj = new ArmorDef
            {
                id = id,
                visualId = db.id,                 // el visual sigue siendo el de la base
                name = w.name,
                rarity = w.rarity,
                level = w.level,
                price = 0,
                tint = db.tint,                   // paleta de la base de la que parte (asalto/viento/bastion/vigia)
                hpMult = Improve(db.hpMult, s),
                speedMult = Improve(db.speedMult, s),
                turnMult = Improve(db.turnMult, s),
                fireMult = Improve(db.fireMult, s),
                defenseAdd = (db.defenseAdd >= 0f ? db.defenseAdd * (1f + s) : db.defenseAdd * (1f - s * 0.5f)) + w.defense,
                weight = w.weight,                // ya viene en el delta de la RAREZA (→0.75 por Mítica)
                railBonus = db.railBonus * (1f + s),
                missileBonus = db.missileBonus * (1f + s),
                hpFlat = w.hp,
                speedAdd = w.speedBonus,
                infusion = w.infusion,
                infusion2 = w.infusion2,
                infusion3 = w.infusion3,
                desc = RarityName(w.Rarity) + " · " + db.desc + (w.affixes.Count > 0 ? " · " + AffixText(w) : "")
            };
            armorCache[id] = adj;
            return adj;
        }

        /// <summary>Mejora un multiplicador según la rareza: lo que sube, sube más; lo que baja, baja menos.</summary>
        private static float Improve(float m, float k)
        {
            // Values within 0.0001 of 1 are returned as they are. Above 1, the gain is scaled by 1
            // + k, so 1.2 at k = 0.25 gives 1.25.
            if (m > 1.0001f)
            {
                return 1f + (m - 1f) * (1f + k);
            }
            if (m < 0.9999f)
            {
                // Below 1, the loss shrinks by half of k: 0.8 at k = 1 gives 0.9. For k from 0 to
                // 1 the result stays between the original value and 1.
                return 1f - (1f - m) * (1f - k * 0.5f);
            }
            return m;
        }

        /// <summary>Forja de arma, motor, placa o generador con la rareza y el nivel dados.</summary>
        public static ForgedWeapon Create(PartSlot slot, WeaponType type, Rarity rarity, int level)
        {
            // Level is clamped to 1–100, and tl is the number of levels above 1.
            level = Mathf.Clamp(level, 1, 100);
            float tl = level - 1;
            float mult = StatMult[(int)rarity];
            // A single ±8% quality roll is drawn first. It scales the main stat of each slot
            // (speed, hp, energy or weapon damage); defense, regen and the other weapon stats are
            // not rolled.
            float roll = RFloat(0.92f, 1.08f);
            // type is stored only for weapons; other slots keep 0.
            ForgedWeapon w = new ForgedWeapon
            {
                uid = NewUid(),
                slot = (int)slot,
                type = slot == PartSlot.Weapon ? (int)type : 0,
                rarity = (int)rarity,
                level = level
            };
            switch (slot)
            {
                // Example, level 11 Rara engine with a roll of 1: speed is (0.08 + 0.15) × 1.25 =
                // 0.2875 and weight is 6.
                case PartSlot.Engine:
                    w.speedBonus = (0.08f + 0.015f * tl) * mult * roll;
                    w.weight = 3f + 0.3f * tl;
                    break;
                case PartSlot.Plate:
                    // On a plate, hp and defense carry the rarity multiplier, while weight only
                    // grows with level.
                    w.hp = (50f + 25f * tl) * mult * roll;
                    w.defense = (3f + 0.6f * tl) * mult;
                    w.weight = 5f + 0.6f * tl;
                    break;
                case PartSlot.Generator:
                    w.energy = (30f + 9f * tl) * mult * roll;
                    w.regen = (3f + 0.6f * tl) * mult;
                    w.weight = 3f + 0.3f * tl;
                    break;
            }
            // Non-weapon parts finish here with their own affixes and name. Everything below
            // applies only to weapons.
            if (slot != PartSlot.Weapon)
            {
                ApplyAffixes(w, slot, rarity, tl);
                Round(w);
                w.name = SlotItemName(slot, type) + (w.affixes.Count > 0 ? " " + AffixNames[w.affixes[0]] : "");
                EndItem(w);
                return w;
            }
            // Base weapon stats per type at level 1 and Común. Pulse is the default and also
            // covers any other type value.
            switch (type)
            {
                case WeaponType.Laser:
                    w.damage = 7f;
                    w.fireRate = 10f;
                    w.range = 80f;
                    w.projSpeed = 220f;
                    w.energyCost = 2.2f;
                    w.weight = 3f;
                    break;
                case WeaponType.Missile:
                    w.damage = 45f;
                    w.fireRate = 1.2f;
                    w.range = 110f;
                    w.projSpeed = 45f;
                    w.energyCost = 10f;
                    w.splash = 3.5f;
                    w.weight = 8f;
                    break;
                case WeaponType.Rail:
                    w.damage = 120f;
                    w.fireRate = 0.5f;
                    w.range = 200f;
                    w.projSpeed = 420f;
                    w.energyCost = 25f;
                    w.weight = 14f;
                    break;
                default:
                    w.damage = 18f;
                    w.fireRate = 3f;
                    w.range = 90f;
                    w.projSpeed = 95f;
                    w.energyCost = 4f;
                    w.weight = 4f;
                    break;
            }
            // Level scaling: damage +10% per level, fire rate +1%, range +1.5 flat, energy cost
            // +3%, weight +0.25. Only damage carries rarity and roll. Example, level 11 Rara Pulse
            // with a roll of 1: damage 18 × 2 × 1.25 = 45, fire rate 3.3, range 105, energy 5.2,
            // weight 6.5.
            w.damage *= (1f + 0.1f * tl) * mult * roll;
            w.fireRate *= 1f + 0.01f * tl;
            w.range += 1.5f * tl;
            w.energyCost *= 1f + 0.03f * tl;
            w.weight += 0.25f * tl;
            // Splash is non-zero only for missiles, which gain 0.05 m per level above 1.
            if (w.splash > 0f)
            {
                w.splash += 0.05f * tl;
            }
            // Affixes come after level scaling, so the multiplicative ones (Rápido, Eficiente,
            // Pesado, Ligero, de Largo alcance) act on the scaled values.
            ApplyAffixes(w, slot, rarity, tl);
            Round(w);
            w.name = TypeName(type) + (w.affixes.Count > 0 ? " " + AffixNames[w.affixes[0]] : "");
            EndItem(w);
            return w;
        }

        /// <summary>Sortea los prefijos del ítem según su parte y rareza; "Pesado" y "Ligero" se excluyen entre sí.</summary>
        private static void ApplyAffixes(ForgedWeapon w, PartSlot slot, Rarity rarity, float lv)
        {
            // Works on a copy of the slot's pool, indexed by the PartSlot value, so the shared
            // AffixPools arrays stay unchanged.
            List<int> pool = new List<int>(AffixPools[(int)slot]);
            // Draws up to AffixCount for the rarity (0 for Común, 3 for Mítica) without repeats.
            // The loop stops early if the pool runs out.
            for (int i = 0; i < AffixCount[(int)rarity] && pool.Count > 0; i++)
            {
                int affix = pool[RInt(0, pool.Count)];
                pool.Remove(affix);
                // Pesado (3) and Ligero (4) exclude each other: drawing one removes the other from
                // the pool. Only the weapon pool contains both.
                if (affix == 3)
                {
                    pool.Remove(4);
                }
                if (affix == 4)
                {
                    pool.Remove(3);
                }
                w.affixes.Add(affix);
                // The additive bonuses 7–10 scale with level. At level 11, Reforzado adds 4 + 2 =
                // 6 defense and Vital adds 40 + 100 = 140 hp.
                switch (affix)
                {
                    case 0:
                        w.critBonus += 0.08f;
                        break;
                    case 1:
                        w.fireRate *= 1.15f;
                        break;
                    case 2:
                        w.energyCost *= 0.75f;
                        break;
                    case 3:
                        w.damage *= 1.2f;
                        w.weight *= 1.3f;
                        break;
                    case 4:
                        w.weight *= 0.6f;
                        break;
                    case 5:
                        w.range *= 1.3f;
                        w.projSpeed *= 1.3f;
                        break;
                    case 6:
                        w.speedBonus += 0.06f;
                        break;
                    case 7:
                        w.defense += 4f + 0.2f * lv;
                        break;
                    case 8:
                        w.hp += 40f + 10f * lv;
                        break;
                    case 9:
                        w.energy += 20f + 5f * lv;
                        break;
                    case 10:
                        w.regen += 2f + 0.3f * lv;
                        break;
                }
            }
        }

        /// <summary>
        /// Stored precision: damage, weight, defense and regen to 0.1; hp and energy to whole
        /// numbers; speed bonus to 0.001. Fire rate, range, energy cost, projectile speed, splash
        /// and crit are left unrounded.
        /// </summary>
        private static void Round(ForgedWeapon w)
        {
            w.damage = Mathf.Round(w.damage * 10f) / 10f;
            w.weight = Mathf.Round(w.weight * 10f) / 10f;
            w.hp = Mathf.Round(w.hp);
            w.defense = Mathf.Round(w.defense * 10f) / 10f;
            w.energy = Mathf.Round(w.energy);
            w.regen = Mathf.Round(w.regen * 10f) / 10f;
            w.speedBonus = Mathf.Round(w.speedBonus * 1000f) / 1000f;
        }

        /// <summary>Resumen de estadísticas para la interfaz.</summary>
        public static string StatsText(ForgedWeapon w)
        {
            // Armor text is built from the resolved definition, so it shows the rarity-adjusted
            // multipliers. It is empty when the item cannot be resolved from the current profile.
            if (w.IsArmor)
            {
                ArmorDef a = ResolveArmor(w.Id);
                if (a == null)
                {
                    return "";
                }
                // Defense gets a + prefix when zero or positive; negatives print their own minus
                // sign. speedAdd and railBonus are fractions shown as whole percentages.
                return L.T("Vida x") + a.hpMult.ToString("0.00") + L.T(" · Velocidad x") + a.speedMult.ToString("0.00")
                    + L.T(" · Fuego x") + a.fireMult.ToString("0.00") + L.T(" · Defensa ") + (a.defenseAdd >= 0f ? "+" : "") + a.defenseAdd.ToString("0.#")
                    + (a.hpFlat > 0f ? " · +" + a.hpFlat + L.T(" vida") : "")
                    + (a.speedAdd > 0f ? " · +" + Mathf.RoundToInt(a.speedAdd * 100f) + L.T("% velocidad") : "")
                    + (a.railBonus > 0f ? L.T(" · Riel +") + Mathf.RoundToInt(a.railBonus * 100f) + "%" : "")
                    + L.T(" · Peso ") + a.weight.ToString("0.#");
            }
            // Other parts use the raw stored item, without the Commander infusion bonus that
            // Resolve applies.
            switch (w.Slot)
            {
                case PartSlot.Engine:
                    return "+" + Mathf.RoundToInt(w.speedBonus * 100f) + L.T("% velocidad") + Extra(w) + L.T(" · Peso ") + w.weight;
                case PartSlot.Plate:
                    return "+" + w.hp + L.T(" vida, +") + w.defense + L.T(" defensa") + Extra(w) + L.T(" · Peso ") + w.weight;
                case PartSlot.Generator:
                    return "+" + w.energy + L.T(" energía, +") + w.regen + L.T(" regeneración") + Extra(w) + L.T(" · Peso ") + w.weight;
                default:
                    // Weapons show fire rate with up to two decimals and range rounded to a whole
                    // number. The area part appears only for splash weapons.
                    return L.T("Daño ") + w.damage + " · " + w.fireRate.ToString("0.##") + L.T(" disp/s · Alcance ") + Mathf.RoundToInt(w.range)
                        + L.T(" · Energía ") + w.energyCost.ToString("0.#") + L.T(" · Peso ") + w.weight
                        + (w.splash > 0f ? L.T(" · Área ") + w.splash.ToString("0.#") + " m" : "");
            }
        }

        /// <summary>Estadísticas que aportan los prefijos fuera de las propias de la parte.</summary>
        private static string Extra(ForgedWeapon w)
        {
            // Lists affix-granted stats that the slot's own line does not show: defense and hp
            // except on plates, speed except on engines, energy and regen except on generators.
            // Example: a level 11 engine with Reforzado adds ", +6 defensa".
            string s = "";
            if (w.Slot != PartSlot.Plate && w.defense > 0f)
            {
                s = s + ", +" + w.defense + L.T(" defensa");
            }
            if (w.Slot != PartSlot.Plate && w.hp > 0f)
            {
                s = s + ", +" + w.hp + L.T(" vida");
            }
            if (w.Slot != PartSlot.Engine && w.speedBonus > 0f)
            {
                s = s + ", +" + Mathf.RoundToInt(w.speedBonus * 100f) + L.T("% velocidad");
            }
            if (w.Slot != PartSlot.Generator && w.energy > 0f)
            {
                s = s + ", +" + w.energy + L.T(" energía");
            }
            if (w.Slot != PartSlot.Generator && w.regen > 0f)
            {
                s = s + ", +" + w.regen + L.T(" regeneración");
            }
            return s;
        }

        public static string AffixText(ForgedWeapon w)
        {
            // Each affix becomes "Name (description)", joined by " · " in the order drawn.
            if (w.affixes == null || w.affixes.Count == 0)
            {
                return "";
            }
            List<string> parts = new List<string>();
            foreach (int affix in w.affixes)
            {
                parts.Add(AffixNames[affix] + " (" + AffixDesc[affix] + ")");
            }
            return string.Join(" · ", parts.ToArray());
        }

        private static void ResetStatics()
        {
            // Empties both resolve caches, the same as ClearCaches.
            partCache.Clear();
            armorCache.Clear();
        }

        /// <summary>Busca un ítem forjado por su id ("f:" + uid).</summary>
        public static ForgedWeapon Find(PlayerProfile p, string id)
        {
            // Ids must carry the "f:" prefix. Anything else, or a missing profile or list, yields
            // null without searching.
            if (p == null || p.forged == null || string.IsNullOrEmpty(id) || !id.StartsWith("f:"))
            {
                return null;
            }
            string uid = id.Substring(2);
            // Linear search that returns the first item with that uid.
            foreach (ForgedWeapon w in p.forged)
            {
                if (w.uid == uid)
                {
                    return w;
                }
            }
            return null;
        }

        /// <summary>PartDef efectivo de una parte forjada (no armadura), con el bonus de infusión del Comandante.</summary>
        public static PartDef Resolve(string id)
        {
            // Cached definitions are returned unchanged, so the infusion bonus below keeps the
            // value it had at first resolve until Forget or ClearCaches.
            if (partCache.TryGetValue(id, out PartDef cached))
            {
                return cached;
            }
            GameManager gm = GameManager.Instance;
            ForgedWeapon w = Find(gm != null ? gm.Profile : null, id);
            // Armor resolves through ResolveArmor; here it yields null, like an unknown id.
            if (w == null || w.IsArmor)
            {
                return null;
            }
            // tier maps rarity pairs to 1–3 by integer division: Común and Poco común give 1, Rara
            // and Épica give 2, Legendaria and Mítica give 3.
            PartDef def = new PartDef
            {
                id = id,
                name = w.name,
                slot = w.Slot,
                weaponType = w.Slot == PartSlot.Weapon ? w.Type : default(WeaponType),
                tier = Mathf.Clamp(1 + w.rarity / 2, 1, 3),
                level = w.level,
                rarity = w.rarity,
                weight = w.weight,
                damage = w.damage,
                fireRate = w.fireRate,
                range = w.range,
                projSpeed = w.projSpeed,
                energyCost = w.energyCost,
                splash = w.splash,
                critBonus = w.critBonus,
                speedBonus = w.speedBonus,
                hp = w.hp,
                defense = w.defense,
                energy = w.energy,
                regen = w.regen,
                infusion = w.infusion,
                infusion2 = w.infusion2,
                infusion3 = w.infusion3,
                recipe = w.recipe,
                desc = RarityName(w.Rarity) + (w.affixes.Count > 0 ? " · " + AffixText(w) : "")
            };
            // Infused items (infusion > 0) get the Commander bonus on damage, hp, defense, energy,
            // regen and speed bonus; fire rate, range and the rest stay as they are. With a bonus
            // of 0.1, 45 damage becomes 49.5, with no rounding.
            float bonus = w.infusion > 0 ? Commander.InfusedStatBonus(gm != null ? gm.Profile : null) : 0f;
            if (bonus > 0f)
            {
                def.damage *= 1f + bonus;
                def.hp *= 1f + bonus;
                def.defense *= 1f + bonus;
                def.energy *= 1f + bonus;
                def.regen *= 1f + bonus;
                def.speedBonus *= 1f + bonus;
            }
            partCache[id] = def;
            return def;
        }

        /// <summary>
        /// Call this after an item changes or is removed so the next Resolve or ResolveArmor
        /// rebuilds it.
        /// </summary>
        public static void Forget(string id)
        {
            partCache.Remove(id);
            armorCache.Remove(id);
        }

        public static void ClearCaches()
        {
            partCache.Clear();
            armorCache.Clear();
        }

        /// <summary>Forja por partes: arma, armadura, motor, placa o generador aleatorios con la rareza dada.</summary>
        public static ForgedWeapon RandomItem(int level, Rarity r)
        {
            // RInt's upper bound is exclusive, so kind is 0–3 with equal chance. 0 gives a weapon,
            // and 3 gives armor when level is at least 4 and a base is unlocked; everything else
            // becomes an engine, plate or generator. Below level 4 that is a 1 in 4 chance of a
            // weapon.
            level = Mathf.Max(1, level);
            int kind = RInt(0, 4);  // 0 arma · 3 armadura (nivel ≥ 4) · resto motor/placa/generador
            if (kind == 0)
            {
                List<WeaponType> wt = new List<WeaponType>();
                // Only weapon types whose TypeMinLevel is reached are candidates; at level 5 these
                // are Pulse, Laser and Missile.
                foreach (WeaponType t in new[] { WeaponType.Pulse, WeaponType.Laser, WeaponType.Missile, WeaponType.Rail })
                {
                    if (level >= TypeMinLevel(t))
                    {
                        wt.Add(t);
                    }
                }
                // Pulse unlocks at level 1 and level is at least 1, so with the current thresholds
                // the list already holds Pulse.
                if (wt.Count == 0)
                {
                    wt.Add(WeaponType.Pulse);
                }
                return Create(PartSlot.Weapon, wt[RInt(0, wt.Count)], r, level);
            }
            if (kind == 3 && level >= 4)
            {
                List<string> av = new List<string>();
                foreach (string b in Forge.ArmorBases)
                {
                    // Each armor base becomes available once the level reaches its catalog level.
                    // If none is, the roll falls through to the other parts.
                    if (level >= Catalog.GetArmor(b).level)
                    {
                        av.Add(b);
                    }
                }
                if (av.Count > 0)
                {
                    return CreateArmor(av[RInt(0, av.Count)], r, level);
                }
            }
            PartSlot[] rest = { PartSlot.Engine, PartSlot.Plate, PartSlot.Generator };
            return Create(rest[RInt(0, rest.Length)], WeaponType.None, r, level);
        }

        /// <summary>Drop al matar: con probabilidad chance, rareza según los pesos rara/épica/legendaria/mítica.</summary>
        public static ForgedWeapon Drop(int level, float chance, float rara, float epica, float legendaria = 0f, float mitica = 0f)
        {
            // Both the drop chance and the rarity choice use Unity's random directly, outside the
            // loot ticket; only the item built by RandomItem draws from it.
            if (UnityEngine.Random.value >= chance)
            {
                return null;
            }
            // The weights need not sum to 1: with rara 3 and epica 1, a quarter of drops are
            // Épica. Común and Poco común never drop here.
            float total = rara + epica + legendaria + mitica;
            float r = UnityEngine.Random.value * total;
            Rarity ra = r < rara ? Rarity.Rara : r < rara + epica ? Rarity.Epica
                : r < rara + epica + legendaria ? Rarity.Legendaria : Rarity.Mitica;
            return RandomItem(level, ra);
        }

        /// <summary>Consuelo: chatarra y material de un bioma al azar.</summary>
        public static string Consuelo(GameManager gm, int level, float k)
        {
            if (gm == null || gm.Profile == null)
            {
                return "";
            }
            // Scrap is (12 + 3 × level) × k, rounded, then passed through Econ.Sc; level 10 with k
            // = 1 gives 42 before Econ.Sc. Material is 2 × k rounded, at least 1, for biome 0, 1
            // or 2.
            int chat = Econ.Sc(Mathf.RoundToInt((12 + 3 * level) * k));
            gm.Profile.scrap += chat;
            int mat = Mathf.Max(1, Mathf.RoundToInt(2f * k));
            gm.AddBiomeMat(UnityEngine.Random.Range(0, 3), mat, L.T("botín"));
            return "+" + chat + L.T(" chatarra y material para la forja");
        }

        /// <summary>Núcleo de forja: con probabilidad chance suma un núcleo; la próxima forja al azar sale Épica o mejor.</summary>
        public static bool MaybeCore(GameManager gm, float chance)
        {
            // Returns false and changes nothing when there is no profile or the random value is at
            // or above chance.
            if (gm == null || gm.Profile == null || UnityEngine.Random.value >= chance)
            {
                return false;
            }
            // Only the stored count is raised, and a 5-second toast shows the new total.
            gm.Profile.forgeCores++;
            gm.Toast(L.T("¡Núcleo de forja! Tu siguiente forja al azar sale Épica o mejor (tienes ") + gm.Profile.forgeCores + ").", 5f);
            return true;
        }

        /// <summary>Límite de pity vigente del ticket en curso.</summary>
        private static int tkLim = PityLimit;

        /// <summary>Pity de forja al azar.</summary>
        public const int PityLimit = 40;
        /// <summary>Pity de Legendaria.</summary>
        public const int LegendPity = 80;
        /// <summary>Hueco de armadura del inventario.</summary>
        public const int ArmorSlot = 4;
        /// <summary>Distribución de rareza para la forja al azar (suma ~1 · ver Chances).</summary>
        private static readonly double[] ChancesD = { 0.50, 0.27, 0.14, 0.065, 0.022, 0.003 };

        /// <summary>Rareza según el tramo de la tabla en el que cae la tirada.</summary>
        public static Rarity TableRarity(double u)
        {
            // Walks the cumulative table 0.50, 0.77, 0.91, 0.975, 0.997, 1.0: u = 0.6 gives Poco
            // común, 0.95 gives Épica and 0.998 gives Mítica. It reads ChancesD rather than
            // Chances, so both arrays must be edited together.
            double acc = 0;
            for (int k = 0; k < ChancesD.Length; k++)
            {
                acc += ChancesD[k];
                if (u < acc)
                {
                    return (Rarity)k;
                }
            }
            return Rarity.Comun;   // resta por redondeo de la tabla: nunca sube por encima de lo tirado
        }

        /// <summary>Suerte de rareza: empuja la tirada HACIA la rareza más alta.</summary>
        public static double WithBonus(double u, int bonusPct)
        {
            // Moves u the given percentage of the way to 1; a bonus of 0 or less leaves it
            // unchanged. For example, u = 0.9 with 50 becomes 0.95, which turns a Rara roll into
            // Épica.
            return bonusPct > 0 ? u + (bonusPct / 100.0) * (1.0 - u) : u;
        }

        /// <summary>
        /// Loot ticket for the item being built, or null in local mode. BeginItem opens it and
        /// EndItem clears it.
        /// </summary>
        private static CloudSave.Ticket tk;
        /// <summary>
        /// Generator seeded from the ticket, so RInt and RFloat give the same draws for the same
        /// ticket. It is null when no ticket is open.
        /// </summary>
        private static System.Random rng;
        private static string tkMode;         // modo declarado de la tirada en curso
        private static int tkMin;              // parámetros que viajan en el ticket
        /// <summary>
        /// Pity before this roll, as passed to RollU.
        /// </summary>
        private static int tkPity;
        /// <summary>
        /// Luck bonus percent written by RollRarity; it stays 0 for other rolls.
        /// </summary>
        private static int tkBono;
        private static int tkExtra;            // la tirada devolvió una variante adicional (se declara)

        /// <summary>Abre el ticket de loot al empezar un ítem (perezoso: RInt/RFloat/RollRarity comparten tirada).
        /// Sin red ni ticket = modo LOCAL: la tirada sale del azar de siempre, para que nada se rompa.</summary>
        private static void BeginItem()
        {
            // Opens at most one ticket per item, and later draws reuse it. noTicket, set by
            // Recreate, keeps every draw local.
            if (tk != null || noTicket)
            {
                return;
            }
            // If no ticket is available, tk stays null and draws use Unity's random; the next draw
            // asks again.
            tk = CloudSave.TakeTicket();
            rng = tk != null ? new System.Random(tk.seed) : null;
        }

        /// <summary>Tirada de rareza del ticket: cierra el ítem pendiente, abre otro ticket y anota modo, mínimo y pity.</summary>
        private static double RollU(string mode, int min, int pity)
        {
            // A ticket that already carries a roll mode belongs to an item that was never
            // finished, so it is reported as omitted before a fresh ticket is taken. A ticket
            // opened without a mode, for example by an earlier RInt, is kept.
            if (tk != null && tkMode != null)
            {
                EndItem(null);
            }
            BeginItem();
            tkMode = mode;
            tkMin = min;
            tkPity = pity;
            if (tk == null)
            {
                // Local mode returns Unity's random value; otherwise the roll is the ticket's u.
                return UnityEngine.Random.value;   // modo LOCAL: tirada propia
            }
            return tk.u;
        }

        /// <summary>
        /// Set only during Recreate, so its rerolls neither take nor report a ticket.
        /// </summary>
        private static bool noTicket;

        /// <summary>Recrear una forja (cambio de rareza) MANTENIENDO su uid, infusiones, receta y desgaste.</summary>
        public static ForgedWeapon Recreate(ForgedWeapon old, Rarity rarity)
        {
            // The finally block clears the flag even if creation throws, so later forges go back
            // to using tickets.
            noTicket = true;   // re-sorteo LOCAL: no consume ticket
            ForgedWeapon w;
            try
            {
                w = old.IsArmor ? CreateArmor(old.armorBase, rarity, old.level) : Create(old.Slot, old.Type, rarity, old.level);
            }
            finally
            {
                noTicket = false;
            }
            // New rolls replace stats, affixes and name, while identity, infusions, recipe and
            // wear come from the old item. The uid is reused, so cached definitions for it stay
            // stale until Forget runs for that id.
            w.uid = old.uid;
            w.infusion = old.infusion;
            w.infusion2 = old.infusion2;
            w.infusion3 = old.infusion3;
            w.recipe = old.recipe;
            w.wear = old.wear;
            return w;
        }

        /// <summary>Multiplicador extra sobre las estadísticas de lo forjado (solo si m &gt; 1).</summary>
        public static void ScaleStats(ForgedWeapon w, float m)
        {
            // Factors at or below 1.0001 are ignored. Otherwise it scales the same six stats as
            // the infusion bonus and rounds them again.
            if (m <= 1.0001f)
            {
                return;
            }
            w.damage *= m;
            w.hp *= m;
            w.defense *= m;
            w.energy *= m;
            w.regen *= m;
            w.speedBonus *= m;
            Round(w);
        }

        /// <summary>
        /// Closes any item still holding a roll mode as omitted, opens a ticket and tags it
        /// "garantizada". The next Create or CreateArmor then reports as a key forge instead of
        /// "fija".
        /// </summary>
        public static void MarkGuaranteed() { if (tk != null && tkMode != null) EndItem(null); BeginItem(); tkMode = "garantizada"; }
        /// <summary>La tirada devolvió una variante adicional: se DECLARA al servidor.</summary>
        public static void MarkUpgrade() { tkExtra = 1; }
        /// <summary>
        /// Integer draw in [a, b), from the ticket generator when present, otherwise from Unity's
        /// random; both exclude b.
        /// </summary>
        private static int RInt(int a, int b) { BeginItem(); return rng == null ? UnityEngine.Random.Range(a, b) : rng.Next(a, b); }
        /// <summary>
        /// Float draw between a and b, from the same source as RInt.
        /// </summary>
        private static float RFloat(float a, float b) { BeginItem(); return rng == null ? UnityEngine.Random.Range(a, b) : a + (float)rng.NextDouble() * (b - a); }

        /// <summary>UID fijo del servidor si hay tirada reservada; al azar si no.</summary>
        private static string NewUid() { BeginItem(); return tk != null ? tk.serial : Guid.NewGuid().ToString("N").Substring(0, 12); }
        /// <summary>Cierra el ítem: declara el resultado al servidor y limpia el ticket.
        /// w == null = la tirada se declara como omitida.</summary>
        private static void EndItem(ForgedWeapon w)
        {
            // Only a real ticket is reported. With an item, the mode is the recorded one, or
            // "fija" when none was set; without an item it is "omitida".
            if (tk != null)
            {
                string m = w != null ? (tkMode ?? "fija") : "omitida";
                CloudSave.ReportLoot(tk, m, tkMin, tkPity, tkBono, tkLim, tkExtra, w);
            }
            // Every ticket field returns to its default, with tkLim back at PityLimit, so nothing
            // carries over to the next item.
            tk = null;
            rng = null;
            tkMode = null;
            tkMin = 0;
            tkPity = 0;
            tkBono = 0;
            tkLim = PityLimit;
            tkExtra = 0;
        }

        /// <summary>Tirada de rareza con mínimo garantizado; no toca el pity.</summary>
        public static Rarity RollRarityMin(Rarity min)
        {
            // Uses mode "min" with pity 0 and no luck bonus. Results below min are raised to it,
            // so with min Rara a roll of 0.3 (Común) returns Rara.
            Rarity r = TableRarity(RollU("min", (int)min, 0));
            return r >= min ? r : min;
        }
    }
}
