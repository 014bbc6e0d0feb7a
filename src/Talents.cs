/*
 * Holds the fixed talent tree and the rules for spending a beast's talent points. A beast stores
 * only TalentRank entries (id and rank); everything else is looked up in the All definitions by
 * id, so Rank, Value and Sum turn stored ranks into effect numbers. Points come from TotalPoints
 * and are spent through CanLearn and Learn, which check maximum rank, branch tier threshold,
 * exclusive group and remaining points, in that order. SpentInBranch feeds the tier check, and
 * ResetCost prices a full reset from the points spent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // Rango invertido en un talento concreto (se guarda con la bestia).
    [System.Serializable]
    public class TalentRank
    {
        /// <summary>
        /// Must match a TalentDef id. Unknown ids still count toward Spent, but Value and
        /// SpentInBranch ignore them.
        /// </summary>
        public string id;
        public int rank;
    }

    /// <summary>
    /// Static definition of one talent. perRank is the effect per invested rank: a fraction for
    /// percentage talents (0.06 for 6%) or a flat amount for defense and weight talents.
    /// </summary>
    public class TalentDef
    {
        public string id, name, desc;
        public TalentBranch branch;
        public int tier;        // posición dentro de la rama (1..10)
        public int maxRank;
        public float perRank;
        public string group;    // elección EXCLUYENTE (mismo grupo; invertir en uno cierra el otro)
    }

    // Árbol de talentos fijo, sin aleatoriedad. Tres ramas: Ofensiva / Defensa / Movilidad y núcleo.
    // Un punto por nivel a partir del 2, más EvolvedBonusPoints si la bestia evolucionó. Cada tier
    // pide haber invertido TierRequirement puntos en su rama.
    public static class Talents
    {
        /// <summary>
        /// Extra points for evolved beasts only, added on top of the level points in TotalPoints.
        /// </summary>
        public const int EvolvedBonusPoints = 3;
        public const int MaxTier = 10;
        /// <summary>
        /// Indexed directly by tier, so the array needs MaxTier + 1 entries and index 0 is not used
        /// by any definition. Tiers 1 and 2 are open from the start; tier 5 needs 10 points in the
        /// branch and tier 10 needs 28.
        /// </summary>
        public static readonly int[] TierRequirement = { 0, 0, 2, 4, 7, 10, 13, 16, 20, 24, 28 };

        /// <summary>
        /// In each branch, tier 1 holds two independent talents. Tiers 6 and 8 hold two talents
        /// that share a group, so only one of them can be taken. Every other tier holds a single
        /// talent.
        /// </summary>
        public static readonly List<TalentDef> All = new List<TalentDef>
        {
            new TalentDef { id="of_calibre", branch=TalentBranch.Ofensiva, tier=1, maxRank=3, perRank=0.06f, name=L.T("Calibre"), desc=L.T("+6% de daño con armas por rango.") },
            new TalentDef { id="of_gatillo", branch=TalentBranch.Ofensiva, tier=1, maxRank=3, perRank=0.06f, name=L.T("Gatillo rápido"), desc=L.T("+6% de cadencia de disparo por rango.") },
            new TalentDef { id="of_eficiencia", branch=TalentBranch.Ofensiva, tier=2, maxRank=2, perRank=0.15f, name=L.T("Munición eficiente"), desc=L.T("Los disparos gastan 15% menos energía por rango.") },
            new TalentDef { id="of_critico", branch=TalentBranch.Ofensiva, tier=3, maxRank=3, perRank=0.07f, name=L.T("Punto débil"), desc=L.T("7% de probabilidad por rango de hacer daño crítico (x2).") },
            new TalentDef { id="of_especial", branch=TalentBranch.Ofensiva, tier=4, maxRank=2, perRank=0.25f, name=L.T("Instinto feroz"), desc=L.T("+25% de daño de la habilidad especial por rango.") },
            new TalentDef { id="of_furia", branch=TalentBranch.Ofensiva, tier=5, maxRank=1, perRank=0.35f, name=L.T("Furia de caza"), desc=L.T("DEFINITIVO: al derribar una bestia, +35% de daño durante 6 segundos.") },

            new TalentDef { id="de_placas", branch=TalentBranch.Defensa, tier=1, maxRank=3, perRank=0.07f, name=L.T("Placas reforzadas"), desc=L.T("+7% de vida máxima por rango.") },
            new TalentDef { id="de_absorcion", branch=TalentBranch.Defensa, tier=1, maxRank=3, perRank=3f, name=L.T("Absorción"), desc=L.T("+3 de defensa por rango.") },
            new TalentDef { id="de_reparacion", branch=TalentBranch.Defensa, tier=2, maxRank=2, perRank=0.01f, name=L.T("Autorreparación"), desc=L.T("Si no recibe daño en 5 s, recupera 1% de vida por segundo por rango.") },
            new TalentDef { id="de_carga", branch=TalentBranch.Defensa, tier=3, maxRank=3, perRank=5f, name=L.T("Chasis de carga"), desc=L.T("+5 de capacidad de peso por rango.") },
            new TalentDef { id="de_reduccion", branch=TalentBranch.Defensa, tier=4, maxRank=2, perRank=0.06f, name=L.T("Núcleo blindado"), desc=L.T("Reduce todo el daño recibido un 6% por rango.") },
            new TalentDef { id="de_ultima", branch=TalentBranch.Defensa, tier=5, maxRank=1, perRank=4f, name=L.T("Última línea"), desc=L.T("DEFINITIVO: al bajar de 25% de vida se activa un escudo 4 s (cada 60 s).") },

            new TalentDef { id="mo_servos", branch=TalentBranch.Movilidad, tier=1, maxRank=3, perRank=0.04f, name=L.T("Servos ligeros"), desc=L.T("+4% de velocidad por rango.") },
            new TalentDef { id="mo_turbo", branch=TalentBranch.Movilidad, tier=1, maxRank=3, perRank=0.12f, name=L.T("Turbo eficiente"), desc=L.T("El turbo gasta 12% menos energía por rango.") },
            new TalentDef { id="mo_generador", branch=TalentBranch.Movilidad, tier=2, maxRank=3, perRank=0.10f, name=L.T("Generador ampliado"), desc=L.T("+10% de energía máxima y de regeneración por rango.") },
            new TalentDef { id="mo_salto", branch=TalentBranch.Movilidad, tier=3, maxRank=2, perRank=0.15f, name=L.T("Patas hidráulicas"), desc=L.T("+15% de altura de salto y +5% de giro por rango.") },
            new TalentDef { id="mo_enfriamiento", branch=TalentBranch.Movilidad, tier=4, maxRank=2, perRank=0.15f, name=L.T("Enfriamiento"), desc=L.T("Habilidad especial y sobrecarga recargan 15% más rápido por rango.") },
            new TalentDef { id="mo_vinculo", branch=TalentBranch.Movilidad, tier=5, maxRank=1, perRank=0.5f, name=L.T("Vínculo del núcleo"), desc=L.T("DEFINITIVO: +50% de sincronía y +25% de experiencia ganadas.") },

            // Tiers 6 a 10: filas con elección EXCLUYENTE (mismo group); invertir en una cierra
            // la otra hasta reiniciar los talentos.
            // OFENSIVA
            new TalentDef { id="of_canon", branch=TalentBranch.Ofensiva, tier=6, maxRank=3, perRank=0.05f, group="of6", name=L.T("Cañón pesado"), desc=L.T("ELIGE: +5% de daño con armas por rango.") },
            new TalentDef { id="of_rafaga", branch=TalentBranch.Ofensiva, tier=6, maxRank=3, perRank=0.05f, group="of6", name=L.T("Ráfaga"), desc=L.T("ELIGE: +5% de cadencia de disparo por rango.") },
            new TalentDef { id="of_perforar", branch=TalentBranch.Ofensiva, tier=7, maxRank=3, perRank=0.04f, name=L.T("Perforación"), desc=L.T("+4% de probabilidad de crítico por rango.") },
            new TalentDef { id="of_sobrecarga", branch=TalentBranch.Ofensiva, tier=8, maxRank=2, perRank=0.20f, group="of8", name=L.T("Instinto desatado"), desc=L.T("ELIGE: +20% de daño de la habilidad especial por rango.") },
            new TalentDef { id="of_ahorro", branch=TalentBranch.Ofensiva, tier=8, maxRank=2, perRank=0.10f, group="of8", name=L.T("Cargador doble"), desc=L.T("ELIGE: los disparos gastan 10% menos energía por rango.") },
            new TalentDef { id="of_cazador", branch=TalentBranch.Ofensiva, tier=9, maxRank=3, perRank=0.05f, name=L.T("Cazador veterano"), desc=L.T("+5% de daño con armas por rango.") },
            new TalentDef { id="of_letal", branch=TalentBranch.Ofensiva, tier=MaxTier, maxRank=1, perRank=0.25f, name=L.T("Depredador"), desc=L.T("DEFINITIVO: Furia de caza da +25% más y +5% de crítico siempre.") },
            // DEFENSA
            new TalentDef { id="de_coraza", branch=TalentBranch.Defensa, tier=6, maxRank=3, perRank=0.06f, group="de6", name=L.T("Coraza"), desc=L.T("ELIGE: +6% de vida máxima por rango.") },
            new TalentDef { id="de_reactivo", branch=TalentBranch.Defensa, tier=6, maxRank=3, perRank=4f, group="de6", name=L.T("Escudo reactivo"), desc=L.T("ELIGE: +4 de defensa por rango.") },
            new TalentDef { id="de_campo", branch=TalentBranch.Defensa, tier=7, maxRank=3, perRank=0.005f, name=L.T("Reparación de campo"), desc=L.T("La autorreparación cura 0.5% más por segundo por rango.") },
            new TalentDef { id="de_adaptativo", branch=TalentBranch.Defensa, tier=8, maxRank=2, perRank=0.04f, group="de8", name=L.T("Blindaje adaptativo"), desc=L.T("ELIGE: reduce todo el daño recibido un 4% por rango.") },
            new TalentDef { id="de_pesado", branch=TalentBranch.Defensa, tier=8, maxRank=2, perRank=6f, group="de8", name=L.T("Chasis pesado"), desc=L.T("ELIGE: +6 de capacidad de peso por rango (piezas más grandes).") },
            new TalentDef { id="de_bastion", branch=TalentBranch.Defensa, tier=9, maxRank=3, perRank=0.05f, name=L.T("Bastión"), desc=L.T("+5% de vida máxima por rango.") },
            new TalentDef { id="de_inquebrantable", branch=TalentBranch.Defensa, tier=MaxTier, maxRank=1, perRank=0.1f, name=L.T("Inquebrantable"), desc=L.T("DEFINITIVO: reduce todo el daño recibido un 10% más.") },
            // MOVILIDAD
            new TalentDef { id="mo_zancada", branch=TalentBranch.Movilidad, tier=6, maxRank=3, perRank=0.04f, group="mo6", name=L.T("Zancada"), desc=L.T("ELIGE: +4% de velocidad por rango.") },
            new TalentDef { id="mo_reactor", branch=TalentBranch.Movilidad, tier=6, maxRank=3, perRank=0.08f, group="mo6", name=L.T("Reactor"), desc=L.T("ELIGE: +8% de energía máxima y de regeneración por rango.") },
            new TalentDef { id="mo_turbolargo", branch=TalentBranch.Movilidad, tier=7, maxRank=3, perRank=0.08f, name=L.T("Turbo largo"), desc=L.T("El turbo gasta 8% menos energía por rango.") },
            new TalentDef { id="mo_frio", branch=TalentBranch.Movilidad, tier=8, maxRank=2, perRank=0.10f, group="mo8", name=L.T("Enfriamiento extremo"), desc=L.T("ELIGE: habilidad especial y sobrecarga recargan 10% más rápido por rango.") },
            new TalentDef { id="mo_resorte", branch=TalentBranch.Movilidad, tier=8, maxRank=2, perRank=0.12f, group="mo8", name=L.T("Resortes"), desc=L.T("ELIGE: +12% de altura de salto por rango.") },
            new TalentDef { id="mo_conexion", branch=TalentBranch.Movilidad, tier=9, maxRank=3, perRank=0.15f, name=L.T("Conexión"), desc=L.T("+15% de sincronía ganada por rango.") },
            new TalentDef { id="mo_maestria", branch=TalentBranch.Movilidad, tier=MaxTier, maxRank=1, perRank=0.15f, name=L.T("Maestría del núcleo"), desc=L.T("DEFINITIVO: +15% de experiencia ganada.") },
        };

        // Suma del valor total (rangos × por-rango) de varios talentos por id; 0 si no están.
        public static float Sum(BeastData d, params string[] ids)
        {
            float s = 0f;
            // Example: ranks 3, 2 and 1 in of_calibre, of_canon and of_cazador give 0.18 + 0.10 +
            // 0.05 = 0.33.
            foreach (string id in ids) s += Value(d, id);
            return s;
        }

        // El rival EXCLUYENTE ya invertido del mismo grupo (o null): invertir en dos del
        // mismo grupo está prohibido.
        public static TalentDef ChosenRival(BeastData d, TalentDef def)
        {
            // Talents without a group never have a rival.
            if (string.IsNullOrEmpty(def.group)) return null;
            foreach (TalentDef t in All)
                if (t != def && t.group == def.group && Rank(d, t.id) > 0) return t;
            return null;
        }

        public static TalentDef Get(string id)
        {
            // Linear scan; the first match wins, and an unknown id gives null.
            foreach (TalentDef t in All) if (t.id == id) return t;
            return null;
        }

        public static string BranchName(TalentBranch b)
        {
            switch (b)
            {
                case TalentBranch.Ofensiva: return L.T("Ofensiva");
                case TalentBranch.Defensa: return L.T("Defensa");
                // Any value other than the first two falls through to this default.
                default: return L.T("Movilidad y núcleo");
            }
        }

        public static Color BranchColor(TalentBranch b)
        {
            switch (b)
            {
                case TalentBranch.Ofensiva: return new Color(1f, 0.4f, 0.3f);
                case TalentBranch.Defensa: return new Color(0.4f, 0.7f, 1f);
                // Same fallthrough as BranchName: anything but Ofensiva or Defensa gets the green
                // color.
                default: return new Color(0.5f, 1f, 0.5f);
            }
        }

        public static int Rank(BeastData d, string id)
        {
            // A beast with a null list, or with no entry for the id, has rank 0.
            if (d.talents == null) return 0;
            foreach (TalentRank t in d.talents) if (t.id == id) return t.rank;
            return 0;
        }

        // Valor producido por los rangos invertidos (0 si no hay ninguno).
        public static float Value(BeastData d, string id)
        {
            TalentDef def = Get(id);
            // Example: of_calibre at rank 2 gives 2 × 0.06 = 0.12. An id missing from All gives 0
            // even if a rank is stored for it.
            return def == null ? 0f : Rank(d, id) * def.perRank;
        }

        public static int TotalPoints(BeastData d)
        {
            // Level 1 gives no points; a level 10 beast has 9, or 12 once evolved. Levels below 1
            // are clamped to 0 level points.
            return Mathf.Max(0, d.level - 1) + (d.evolved ? EvolvedBonusPoints : 0);
        }

        public static int Spent(BeastData d)
        {
            int s = 0;
            // Sums the ranks of every stored entry, including ids that have no definition in All.
            if (d.talents != null) foreach (TalentRank t in d.talents) s += t.rank;
            return s;
        }

        public static int Available(BeastData d)
        {
            // Clamped so that spending more than the total shows 0 instead of a negative count.
            return Mathf.Max(0, TotalPoints(d) - Spent(d));
        }

        public static int SpentInBranch(BeastData d, TalentBranch b)
        {
            int s = 0;
            if (d.talents == null) return 0;
            foreach (TalentRank t in d.talents)
            {
                TalentDef def = Get(t.id);
                // Entries with unknown ids count toward no branch.
                if (def != null && def.branch == b) s += t.rank;
            }
            return s;
        }

        public static bool TierUnlocked(BeastData d, TalentDef def)
        {
            // Uses def.tier as the array index, so tiers must stay within 0..MaxTier. Example: a
            // tier 3 talent needs 2 points already spent in its branch.
            return SpentInBranch(d, def.branch) >= TierRequirement[def.tier];
        }

        public static bool CanLearn(BeastData d, TalentDef def, out string reason)
        {
            // The checks run in this order and the first failure sets the reason. A maxed talent
            // reports Al máximo even when no points remain.
            if (Rank(d, def.id) >= def.maxRank) { reason = L.T("Al máximo"); return false; }
            if (!TierUnlocked(d, def)) { reason = L.T("Invierte ") + TierRequirement[def.tier] + L.T(" puntos en ") + BranchName(def.branch); return false; }
            TalentDef rival = ChosenRival(d, def);
            if (rival != null) { reason = L.T("Ya elegiste ") + rival.name + L.T(" (reinicia talentos para cambiar)"); return false; }
            if (Available(d) <= 0) { reason = L.T("Sin puntos"); return false; }
            // On success, reason is an empty string, not null.
            reason = ""; return true;
        }

        public static bool Learn(BeastData d, TalentDef def)
        {
            // Re-runs every CanLearn rule, so callers may call Learn directly; the reason text is
            // discarded.
            if (!CanLearn(d, def, out string _)) return false;
            if (d.talents == null) d.talents = new List<TalentRank>();
            // An existing entry is raised by one; otherwise a new entry starts at rank 1. Adding
            // entries only here keeps each id at most once in the list.
            foreach (TalentRank t in d.talents) if (t.id == def.id) { t.rank++; return true; }
            d.talents.Add(new TalentRank { id = def.id, rank = 1 });
            return true;
        }

        // Costo de reiniciar los talentos de una bestia.
        public static int ResetCost(BeastData d)
        {
            // Grows with points spent: 5 spent ranks cost 150 + 60 × 5 = 450, and an empty tree
            // still costs 150.
            return 150 + 60 * Spent(d);
        }
    }
}
