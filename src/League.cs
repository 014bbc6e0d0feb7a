using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Liga Titán semanal: compites con los pilotos rivales, de los que ves su nombre y su apodo. Compites
    /// de forma asíncrona: tus puntos suben con lo que haces y los rivales tienen sus propios puntos según su
    /// "objetivo semanal" que se calcula localmente por semilla. Cada lunes se reparten créditos y una pieza
    /// forjada según tu puesto y se reinician los puntos.
    /// </summary>
    public static class League
    {
        /// <summary>Premio de la semana según tu puesto (el último puesto también cobra algo).</summary>
        public static readonly int[] PrizeCredits = { 2400, 1400, 800, 400, 240, 120 };
        /// <summary>
        /// Indexed by 0-based place, like PrizeCredits. Places past the last entry are clamped to
        /// it, so last place still pays.
        /// </summary>
        public static readonly Rarity[] PrizeItem = { Rarity.Legendaria, Rarity.Epica, Rarity.Rara,
        Rarity.PocoComun, Rarity.Comun, Rarity.Comun };

        public class Entry { public string name; public int points; public bool player; }

        public static int CurrentWeek()
        {
            // Weeks are whole 7-day blocks from a fixed UTC origin, so the rollover happens at
            // that origin's weekday and time in UTC, not local time.
            DateTime origin = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The cast truncates toward zero, so a clock before the origin also yields week 0,
            // which settlement treats as unset.
            return (int)((GameClock.UtcNow - origin).TotalDays / 7d);
        }
        /// <summary>Fracción de la semana ya transcurrida (0-1), en UTC.</summary>
        public static float WeekProgress()
        {
            DateTime origin = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            double days = (GameClock.UtcNow - origin).TotalDays;
            // This is the fractional part of the week count: 3.5 days in gives 0.5.
            return Mathf.Clamp01((float)(days / 7d - Math.Floor(days / 7d)));
        }

        // --- Bots -------------------------------------------------------------------
        static int RivalTarget(int week, int rival)
        {
            // A fixed seed from the week and rival index gives the same target on every call
            // without storing it.
            System.Random r = new System.Random(week * 31 + rival * 977 + 12345);
            // Next excludes its upper bound, so targets fall in 600..2499.
            return 600 + r.Next(0, 1900);
        }
        /// <summary>
        /// Rivals grow linearly through the week: a target of 2000 at progress 0.25 shows 500.
        /// </summary>
        public static int RivalPoints(int week, int rival, float progress)
            => Mathf.RoundToInt(RivalTarget(week, rival) * progress);

        // --- Tabla ------------------------------------------------------------------
        public static List<Entry> Standings(PlayerProfile p, int week, float progress)
        {
            var list = new List<Entry>();
            for (int i = 0; i < RivalSystem.Roster.Count; i++)
                list.Add(new Entry { name = RivalSystem.Roster[i].name + " «" + RivalSystem.Roster[i].nick + "»",
                    points = RivalPoints(week, i, progress) });
            // Stored points count only if they belong to the week being ranked.
            list.Add(new Entry { name = L.T("Tú"), points = p.leagueWeek == week ? p.leaguePoints : 0, player = true });
            // Descending order. List.Sort is unstable, so the player and a rival with equal points
            // may appear in either order.
            list.Sort((a, b) => b.points.CompareTo(a.points));
            return list;
        }
        public static int PlayerPlace(PlayerProfile p, int week, float progress)
        {
            List<Entry> list = Standings(p, week, progress);
            for (int i = 0; i < list.Count; i++) if (list[i].player) return i;
            // Not reached in practice, since the player entry is always added.
            return list.Count - 1;
        }

        // --- Reinicio semanal -------------------------------------------------------
        public static void CheckRollover(GameManager gm)
        {
            if (!Content.On(Content.Feature.Liga)) return;
            PlayerProfile p = gm.Profile;
            int w = CurrentWeek();
            // Runs at most once per week change. Weeks skipped while away are not settled
            // individually.
            if (p.leagueWeek == w) return;

            // liquidar la semana que acaba de terminar
            if (p.leagueWeek > 0 && p.leaguePoints > 0)
            {
                // The week is ranked with rivals at their full target. A week with 0 points pays
                // nothing, not even last place.
                int place = PlayerPlace(p, p.leagueWeek, 1f);   // se considera terminada
                int credits = PrizeCredits[Mathf.Clamp(place, 0, PrizeCredits.Length - 1)];
                p.credits += credits;
                BeastData active = p.ActiveBeast;
                // Falls back to level 5 here, unlike the level 10 used for academy prizes.
                ForgedWeapon item = Forge.RandomItem(active != null ? active.level : 5,
                    PrizeItem[Mathf.Clamp(place, 0, PrizeItem.Length - 1)]);
                p.forged.Add(item);
                if (place == 0) p.leagueWins++;
                gm.Say(L.T("Resultado de la liga semanal: quedé en el puesto ") + (place + 1) + L.T(". Premio: ")
                  + credits + L.T(" créditos y ") + item.name + " (" + Forge.RarityName(item.Rarity) + ").", 9f, true);
            }

            // The week is reset only after settlement has read the old week and points.
            p.leagueWeek = w;
            p.leaguePoints = 0;
            // los puntos semanales también alimentan la temporada mensual
            if (Content.On(Content.Feature.Temporadas)) CheckSeason(gm);
            gm.Save();
        }

        // --- Sumar puntos -----------------------------------------------------------
        public static void AddPoints(GameManager gm, int points, string reason)
        {
            if (points <= 0 || gm == null || gm.Profile == null) return;
            if (!Content.On(Content.Feature.Liga)) return;   // el mundo multijugador llega poco a poco
            // The rollover runs first so these points land in the current week, not in the one
            // being settled.
            CheckRollover(gm);
            gm.Profile.leaguePoints += points;
            // Los puntos de la liga semanal también cuentan para la temporada; cambiar de división se anuncia
            if (Content.On(Content.Feature.Temporadas)) {
                // The month is checked before adding, so points at a month change count toward the
                // new season.
                CheckSeason(gm);
                PlayerProfile p = gm.Profile;
                int before = SeasonTier(p.seasonPoints);
                p.seasonPoints += points;
                int after = SeasonTier(p.seasonPoints);
                // Only upward tier changes are announced.
                if (after > before) {
                    gm.Say(L.T("¡Subí a la división ")+TierNames[after]+L.T(" de la temporada ")+SeasonName(p.seasonId)+"!", 6f, true);
                    Sfx.Play2D(Sfx.LevelUp, .7f);
                }
                SeasonPass.Sync(gm, false);
            }
            gm.Toast("+" + points + L.T(" puntos de liga (") + reason + ")", 3f);
        }

        // --- Temporadas ----------------------------------------------------------
        // Son los mismos puntos de la liga semanal, pero acumulados en el mes.
        // Al cambiar de mes se liquida la anterior —créditos y fragmentos según la división alcanzada—, con un
        // aviso igual que la semana pasada, y se reempieza.
        public static readonly int[] TierPoints = { 0, 1500, 4000, 8000, 14000, 22000 };
        public static readonly Color[] TierColors = { new Color(.8f,.5f,.3f), new Color(.78f,.8f,.85f), new Color(1f,.8f,.25f),
            new Color(.55f,.9f,.85f), new Color(.5f,.75f,1f), new Color(1f,.4f,.9f) };
        /// <summary>
        /// TierPoints, TierColors, TierCredits, TierFragments and TierNames are all indexed by tier
        /// 0..5 and must keep the same length.
        /// </summary>
        public static readonly int[] TierCredits = { 400, 1200, 2400, 4000, 6400, 10000 };
        public static readonly int[] TierFragments = { 1, 2, 4, 6, 10, 16 };
        static readonly string[] MonthNames = { L.T("Enero"), L.T("Febrero"), L.T("Marzo"), L.T("Abril"), L.T("Mayo"), L.T("Junio"), L.T("Julio"), L.T("Agosto"), L.T("Septiembre"), L.T("Octubre"), L.T("Noviembre"), L.T("Diciembre") };

        /// <summary>Identificador del mes en curso (para la temporada). </summary>
        public static int CurrentSeason()
        {
            System.DateTime d = GameClock.UtcNow;
            // The id packs the year and the 0-based month, so id % 12 and id / 12 recover them in
            // SeasonName.
            return d.Year * 12 + (d.Month - 1);
        }
        public static string SeasonName(int id)
        {
            // Ids 0 and below mean no season yet.
            if (id <= 0) return "-";
            return MonthNames[id % 12] + " " + (id / 12);
        }
        public static int SeasonTier(int points)
        {
            int t = 0;
            // Returns the highest tier whose threshold is reached: 5000 points gives tier 2.
            for (int i = 0; i < TierPoints.Length; i++) if (points >= TierPoints[i]) t = i;
            return t;
        }
        /// <summary>Días que quedan de la temporada en curso (contando hoy).</summary>
        public static int DaysLeftInSeason()
        {
            System.DateTime d = GameClock.UtcNow;
            // Today is included, so the last day of the month returns 1.
            return System.DateTime.DaysInMonth(d.Year, d.Month) - d.Day + 1;
        }
        /// <summary>Liquida la temporada que acaba de cerrarse si toca, y se reempieza. Se llama del rollover de
        /// la semana y al sumar puntos.</summary>
        public static void CheckSeason(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            int id = CurrentSeason();
            if (p.seasonId == id) return;
            // A month with 0 points pays nothing.
            if (p.seasonId > 0 && p.seasonPoints > 0)
            {
                int t = SeasonTier(p.seasonPoints);
                p.credits += TierCredits[t];
                p.fragments += TierFragments[t];
                // Las divisiones altas dan Núcleos Antiguos
                if (t >= 4) p.ancientCores += t - 3;   // 1 por Diamante, 2 por Leyenda
                // seasonBest is stored 1-based, so 0 means none; DrawSeason subtracts 1.
                p.seasonBest = Mathf.Max(p.seasonBest, t + 1);
                p.seasonsPlayed++;
                gm.Say(L.T("Terminó la temporada ")+SeasonName(p.seasonId)+L.T(": llegué a ")+TierNames[t]+L.T(". Premio: ")
                  +TierCredits[t]+L.T(" cr y ")+TierFragments[t]+L.T(" fragmentos")
                  +(t>=4 ? L.T(" y ")+(t-3)+L.T(" Núcleo(s) Antiguo(s)") : "")+".", 9f, true);
            }
            p.seasonId = id;
            p.seasonPoints = 0;
            // true restarts the pass count for the new season.
            SeasonPass.Sync(gm, true);   // el pase empieza a contar desde cero en la nueva temporada
            gm.Save();
        }

        public static readonly string[] TierNames = { L.T("Bronce"), L.T("Plata"), L.T("Oro"), L.T("Platino"), L.T("Diamante"), L.T("Leyenda") };
        /// <summary>Dibuja el panel de temporada: en qué mes vas, qué división, cuánto falta para la siguiente
        /// y los premios de cada división.</summary>
        public static void DrawSeason(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            // Opening the panel can itself settle a finished month, pay out and save.
            CheckSeason(gm);
            int tier = SeasonTier(p.seasonPoints);
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label(L.T("<b>TEMPORADA ")+SeasonName(p.seasonId).ToUpper()+L.T("</b>   División ")
              +UIKit.Col("<b>"+TierNames[tier]+"</b>",TierColors[tier])+"   "+UIKit.Col(p.seasonPoints+L.T(" pts · termina en ")+DaysLeftInSeason()+L.T(" día(s)"),Color.gray), UIKit.Label);
            // The top tier has no next threshold, so the bar is skipped rather than reading past
            // TierPoints.
            if (tier < TierNames.Length - 1)
            {
                Rect bar = GUILayoutUtility.GetRect(600, 18, GUILayout.Height(18));
                float lo = TierPoints[tier], hi = TierPoints[tier + 1];
                UIKit.Fill(bar, new Color(0, 0, 0, .5f));
                // The fill is the share of the current tier band. For example, 5000 points in
                // 4000..8000 fills 0.25 of the width.
                UIKit.Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01((p.seasonPoints - lo) / (hi - lo)), bar.height),
                    TierColors[tier + 1]);
                GUILayout.Label(UIKit.Col(L.T("Faltan ")+(TierPoints[tier+1]-p.seasonPoints)+L.T(" pts para ")+TierNames[tier+1], Color.gray), UIKit.Small);
            }
            // Los premios de cada división, a la vista: para qué pelear y qué cobras al cambiar de mes.
            string prizes = "";
            // Credits are shown in thousands: 2400 displays as 2.4k.
            for (int i = 0; i < TierNames.Length; i++)
                prizes += UIKit.Col(TierNames[i], TierColors[i]) + " " + (TierCredits[i] / 1000f) + L.T("k cr")
                        + (i < TierNames.Length - 1 ? " · " : "");
            GUILayout.Label(L.T("Premio al final del mes según tu división: ")+prizes+L.T(". Diamante y Leyenda dan además Núcleos Antiguos. Los puntos de la liga semanal también suman aquí."), UIKit.Small);
            // Shown only once a season has been settled.
            if (p.seasonsPlayed > 0)
                GUILayout.Label(UIKit.Col(L.T("Mejor división de todas tus temporadas: ")+TierNames[Mathf.Clamp(p.seasonBest - 1, 0, 5)]+L.T(" · temporadas jugadas: ")+p.seasonsPlayed,Color.gray), UIKit.Small);
            GUILayout.EndVertical();
        }
    }
}
