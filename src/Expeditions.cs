using System;
using UnityEngine;

namespace MecaBestias
{
    /// Expedición en curso: una bestia del equipo sale de misión y vuelve al rato. Guarda la hora UTC
    /// de inicio en ticks; el tiempo restante se mide con GameClock.
    [Serializable]
    public class ExpeditionState
    {
        public string beastUid;
        public int kind;
        /// <summary>
        /// Compared against GameClock.UtcNow, not the local clock.
        /// </summary>
        public long startTicks; // DateTime.UtcNow.Ticks al iniciar
    }

    public class ExpeditionResult
    {
        public bool success;
        public int credits, scrap, fragments, ancientCores;
        public float xp;
        public ForgedWeapon item; // pieza forjada encontrada (si procede), aún sin asignar al perfil
        public string text;
    }

    public static class Expeditions
    {
        public static readonly string[] Names = { L.T("Patrulla de los alrededores"), L.T("Recolección en el páramo"), L.T("Exploración de ruinas"), L.T("Expedición profunda") };
        public static readonly string[] Desc = { L.T("Corta y segura. Sobre todo créditos."), L.T("Busca restos de bestias: mucha chatarra."),
            L.T("Fragmentos de núcleo y a veces una pieza forjada (Poco común o mejor)."), L.T("Larga y peligrosa: pieza forjada garantizada (Rara o mejor) y una pequeña probabilidad de Núcleo Antiguo.") };
        /// <summary>
        /// Indexed by kind, together with Names, Desc and RecLevel. Kind must be 0..3 here, while
        /// Roll treats any other kind like 3.
        /// </summary>
        public static readonly int[] Minutes = { 30, 60, 120, 480 };
        public static readonly int[] RecLevel = { 1, 4, 8, 14 };

        /// Duración real de una expedición (Commander puede acortarla).
        public static TimeSpan Duration(int kind)
        { return TimeSpan.FromMinutes(Minutes[kind] * (GameManager.Instance != null ? Commander.ExpeditionTimeMult(GameManager.Instance.Profile) : 1f)); }
        public static string DurationText(int kind)
        {
            int m = Minutes[kind];
            // Shows the base time before Commander, in whole hours: 480 gives "8 h".
            return m >= 60 ? (m / 60) + " h" : m + " min";
        }
        public static float SuccessChance(BeastData d, int kind)
        {
            // Each level above the recommended one adds 8%. Level 10 on kind 2 (recommended 8)
            // with potential 0 gives 0.76. The chance never goes below 15% or above 97%.
            return Mathf.Clamp(0.6f + (d.level - RecLevel[kind]) * 0.08f + d.potential, 0.15f, 0.97f);
        }

        public static ExpeditionState Find(PlayerProfile p, BeastData d)
        {
            if (p == null || d == null || p.expeditions == null) return null;
            foreach (ExpeditionState e in p.expeditions)
                if (e.beastUid == d.uid) return e;
            return null;
        }
        public static bool IsAway(PlayerProfile p, BeastData d) { return Find(p, d) != null; }

        public static TimeSpan Remaining(ExpeditionState e)
        {
            TimeSpan end = new DateTime(e.startTicks, DateTimeKind.Utc) + Duration(e.kind) - GameClock.UtcNow;
            return end < TimeSpan.Zero ? TimeSpan.Zero : end;
        }
        public static bool IsDone(ExpeditionState e) { return Remaining(e) <= TimeSpan.Zero; }
        /// 0..1 de avance (para la barra de la tarjeta).
        public static float Progress(ExpeditionState e)
        {
            double total = Duration(e.kind).TotalSeconds;
            double left = Remaining(e).TotalSeconds;
            return Mathf.Clamp01((float)(1 - left / total));
        }
        public static string RemainingText(ExpeditionState e)
        {
            TimeSpan r = Remaining(e);
            if (r <= TimeSpan.Zero) return L.T("¡Lista!");
            if (r.TotalHours >= 1) return ((int)r.TotalHours) + " h " + r.Minutes + " min";
            if (r.TotalMinutes >= 1) return r.Minutes + " min " + r.Seconds + " s";
            return r.Seconds + " s";
        }

        /// El resultado: éxito/fracaso con recompensas según el tipo de expedición y el nivel de la bestia.
        public static ExpeditionResult Roll(BeastData d, int kind)
        {
            ExpeditionResult r = new ExpeditionResult();
            int lv = Mathf.Max(1, d.level);
            r.success = UnityEngine.Random.value < SuccessChance(d, kind);
            float f = r.success ? 1f : 0.4f; // al fracasar vuelve, pero con menos
            if (GameManager.Instance != null) f *= Commander.ExpeditionLootMult(GameManager.Instance.Profile);
            switch (kind)
            {
                case 0: r.credits = 100 + 40 * lv; r.scrap = 4 + lv / 2; r.fragments = UnityEngine.Random.value < 0.4f ? 1 : 0; break;
                case 1: r.credits = 60 + 20 * lv; r.scrap = 15 + 2 * lv; break;
                case 2:
                    r.credits = 150 + 80 * lv; r.scrap = 8 + lv; r.fragments = UnityEngine.Random.Range(2, 5);
                    // Items only come with success and are not yet added to the profile.
                    if (r.success && UnityEngine.Random.value < 0.03f) r.item = Forge.RandomItem(lv, Forge.RollRarityMin(Rarity.PocoComun));
                    break;
                default:
                    r.credits = 400 + 200 * lv; r.scrap = 30 + 3 * lv; r.fragments = UnityEngine.Random.Range(4, 8);
                    if (r.success && UnityEngine.Random.value < 0.10f) r.item = Forge.RandomItem(lv, Forge.RollRarityMin(Rarity.Rara));
                    // Núcleo Antiguo: pequeña probabilidad al volver con éxito; con el talento ex_explegend la
                    // primera expedición con éxito de la semana tiene mucha más.
                    PlayerProfile pe = GameManager.Instance != null ? GameManager.Instance.Profile : null;
                    bool wants = Commander.Has(pe, "ex_explegend") && pe.expLegendWeek != Commander.WeekKey();
                    // The weekly bonus is spent on the first success, even if the core roll then
                    // misses.
                    if (wants && r.success) pe.expLegendWeek = Commander.WeekKey(); // la 1ª con éxito de la semana la gasta
                    if (r.success && UnityEngine.Random.value < (wants ? 0.25f : 0.05f))
                        r.ancientCores = 1;
                    break;
            }
            // The failure and Commander factors apply before Econ, and credits and scrap end at
            // least 1. Kind 0 at level 5 succeeding: 300 credits become 120.
            r.credits = Econ.Cr(Mathf.RoundToInt(r.credits * f));
            r.scrap = Econ.Sc(Mathf.RoundToInt(r.scrap * f));
            r.fragments = Econ.Fr(Mathf.RoundToInt(r.fragments * f));
            // XP skips Econ and uses the base minutes. Kind 1, level 5, success gives 60 × 5 × 1.2
            // = 360.
            r.xp = Mathf.Round(Minutes[kind] * lv * 1.2f * f);
            return r;
        }
    }
}
