/*
 * Tracks the player's per-species bestiary progress and pays its rewards. Each profile holds a
 * list of entries, one per species id; four milestones are tested against an entry's counters, and
 * the number reached is the entry's level. That level also scales the damage and tame bonuses for
 * the current profile. Claim pays every milestone that is reached but not yet paid, marks it as
 * paid in bits 4 to 7 of rewardsClaimed, and shows a toast for each one. When every species in the
 * catalog reaches its maximum level, Claim grants a one-time completion reward.
 */
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Bestiario del jugador: por cada especie, cuatro hitos. Cada hito alcanzado sube el
    /// bestiario en 1 nivel y da una recompensa. Nivel del bestiario = hitos alcanzados (0-4).
    /// </summary>
    public static class Bestiary
    {
        public const int Milestones = 4;
        public const int KillGoal = 10;
        public const float DamagePerLevel = 0.03f;
        public const float TamePerLevel = 0.01f;
        /// <summary>
        /// Indexed by milestone number 0 to 3; Claim reads it by the pending milestone for its
        /// toast text.
        /// </summary>
        public static readonly string[] MilestoneNames = { L.T("Avistada"), L.T("10 derrotas"), L.T("Domada"), L.T("Sus 3 rasgos derrotados") };

        public static BestiaryEntry Get(PlayerProfile p, string speciesId, bool create)
        {
            // A null profile yields null even when create is true, so callers that create entries
            // must check the result.
            if (p == null) return null;
            if (p.bestiary == null) p.bestiary = new System.Collections.Generic.List<BestiaryEntry>();
            foreach (var e in p.bestiary) if (e.speciesId == speciesId) return e;
            if (!create) return null;
            var n = new BestiaryEntry { speciesId = speciesId };
            p.bestiary.Add(n);
            return n;
        }

        public static bool Reached(BestiaryEntry e, int milestone)
        {
            if (e == null) return false;
            switch (milestone)
            {
                case 0: return e.seen;
                case 1: return e.kills >= KillGoal;
                case 2: return e.tames > 0;
                // Milestone 3, and any other number that reaches the default case, needs the low
                // three bits of traitMask all set. A mask of 5 fails, and a mask of 7 or 15
                // passes.
                default: return (e.traitMask & 7) == 7;
            }
        }

        public static int Level(BestiaryEntry e)
        {
            // A null entry makes every Reached call false, so a missing entry has level 0.
            int n = 0;
            for (int i = 0; i < Milestones; i++) if (Reached(e, i)) n++;
            return n;
        }

        static PlayerProfile Current => GameManager.Instance != null ? GameManager.Instance.Profile : null;

        /// <summary>
        /// With no GameManager or no entry, the bonus is 0. At level 3 the damage bonus is 3 × 0.03
        /// = 0.09 and the tame bonus is 0.03.
        /// </summary>
        public static float DamageBonus(string speciesId) => Level(Get(Current, speciesId, false)) * DamagePerLevel;
        public static float TameBonus(string speciesId) => Level(Get(Current, speciesId, false)) * TamePerLevel;

        public static int TotalLevels(PlayerProfile p)
        {
            int n = 0;
            // Only species listed in Catalog.Species count, so a profile entry for a species
            // outside the catalog adds nothing here or to Complete.
            foreach (var s in Catalog.Species) n += Level(Get(p, s.id, false));
            return n;
        }

        public static int MaxLevels => Catalog.Species.Count * Milestones;
        public static bool Complete(PlayerProfile p) => TotalLevels(p) >= MaxLevels;

        // ---------------- Recompensas ----------------
        public static string RewardText(int milestone, SpeciesDef sp)
        {
            // The same tier formula appears in Claim, so the text and the amount paid agree only
            // while both stay in step. With a price of 2500, m is 2, which gives 200 credits, 4
            // fragments or 25 scrap.
            int m = Mathf.Clamp(sp.price / 1000, 0, 4);
            switch (milestone)
            {
                case 0: return (100 + 50 * m) + L.T(" créditos");
                case 1: return (2 + m) + L.T(" fragmentos");
                case 2: return (15 + 5 * m) + L.T(" chatarra");
                default: return L.T("1 pieza forjada Épica");
            }
        }

        /// <summary>Reclama todo hito alcanzado y aún sin cobrar. newSpecies = aviso de especie nueva que encabeza el primer mensaje.</summary>
        public static void Claim(GameManager gm, BestiaryEntry e, string newSpecies = null)
        {
            var sp = Catalog.GetSpecies(e.speciesId);
            int m = Mathf.Clamp(sp.price / 1000, 0, 4);
            var p = gm.Profile;
            for (int i = 0; i < Milestones; i++)
            {
                int pending = -1;
                // Each pass rescans from milestone 0 for the lowest milestone that is reached but
                // unpaid. The outer loop caps a single call at four payouts.
                for (int j = 0; j < Milestones; j++)
                    if (Reached(e, j) && (e.rewardsClaimed & (1 << (j + 4))) == 0) { pending = j; break; }
                if (pending < 0) break;
                // The bit is set before paying, so the next scan moves past this milestone and a
                // second Claim does not pay it again.
                e.rewardsClaimed |= 1 << (pending + 4);
                switch (pending)
                {
                    case 0:
                        p.credits += 100 + 50 * m;
                        break;
                    case 1:
                        p.fragments += 2 + m;
                        break;
                    case 2:
                        p.scrap += 15 + 5 * m;
                        break;
                    default:
                        // The epic item's level follows the active beast, or falls back to 5 when
                        // there is none.
                        int lv = p.ActiveBeast != null ? p.ActiveBeast.level : 5;
                        p.forged.Add(Forge.RandomItem(lv, Rarity.Epica));
                        break;
                }
                if (newSpecies != null)
                {
                    gm.Toast(newSpecies + L.T("  → bestiario +") + RewardText(pending, sp) + L.T(" y +") + Mathf.RoundToInt(DamagePerLevel * 100) + L.T("% de daño"), 6f);
                    newSpecies = null;
                }
                else gm.Toast(L.T("Bestiario · ") + sp.name + ": " + MilestoneNames[pending] + "  → +" + RewardText(pending, sp) + L.T(" y +") + Mathf.RoundToInt(DamagePerLevel * 100) + L.T("% de daño contra ") + sp.name, 6f);
                Sfx.Play2D(Sfx.Mission);
            }
            if (newSpecies != null) gm.Toast(newSpecies + ".", 5f);

            // This check runs after the payouts, so the milestones just paid count. The
            // bestiaryComplete flag makes sure the ancient core is given once.
            if (Complete(p) && !p.bestiaryComplete)
            {
                p.bestiaryComplete = true;
                p.ancientCores++;
                gm.Say(L.T("¡Completé el bestiario! La comandante me nombró \"Erudito de las bestias\" y me dio un Núcleo Antiguo."), 8f, true);
            }
        }

        /// <summary>Hito con recompensa ya reclamada.</summary>
        public static bool Claimed(BestiaryEntry e, int milestone) => e != null && (e.rewardsClaimed & (1 << (milestone + 4))) != 0;
    }
}
