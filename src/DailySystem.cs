/*
 * Tracks three daily and two weekly missions, each measured as the rise in a lifetime profile
 * counter since the moment the mission was shuffled. Refresh rolls new missions whenever the day
 * or week index moves, seeding the random generator from that index so repeated calls on the same
 * day give the same set for the same unlocked features. Check calls Refresh, then pays rewards,
 * advances the streak and saves. Update calls Check every two seconds outside the title screen,
 * and DrawPanel also calls Refresh before drawing. All state lives in the profile's DailyState.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Serialized inside the profile; the daily arrays hold three slots and the weekly arrays two,
    /// read in parallel by index as kind, goal, baseline counter and done flag.
    /// </summary>
    [Serializable]
    public class DailyState
    {
        /// <summary>
        /// Refresh reshuffles whenever these differ from Today or ThisWeek, so -1 marks a set that
        /// has not been rolled yet.
        /// </summary>
        public int day = -1, week = -1;             // los días/semanas concretos en que se barajaron
        public int[] dKind = new int[3], dGoal = new int[3], dBase = new int[3];
        public bool[] dDone = new bool[3];
        public int[] wKind = new int[2], wGoal = new int[2], wBase = new int[2];
        public bool[] wDone = new bool[2];
        /// <summary>
        /// lastStreakDay starts far back so that a first full set completed on any day from 0
        /// onward does not count as yesterday and starts the streak at 1.
        /// </summary>
        public int streak, bestStreak, lastStreakDay = -10, dailyDone, weeklyDone;
        public bool dayBonus;                       // las 3 del día ya dieron su premio de racha
    }

    /// <summary>Misiones diarias y semanales sobre los contadores del Profile. Se barajan de forma
    /// determinista por días desde el 5 de enero de 2026: a las 00:00 cambian solas, sin reloj
    /// de servidor.</summary>
    public class DailySystem : MonoBehaviour
    {
        /// <summary>
        /// Kind values index Desc, DailyGoalMin, DailyGoalMax and WeeklyGoal and select the case in
        /// Counter, so all of these must stay in the same order.
        /// </summary>
        public enum Kind { Kills, Tame, Dungeon, Forge, Expedition, HuntKills, Rivals, Races }

        static readonly string[] Desc = { L.T("Derriba {0} bestias salvajes"), L.T("Doma {0} bestia(s)"),
            L.T("Completa {0} mazmorra(s)"), L.T("Forja {0} pieza(s)"), L.T("Completa {0} expedición(es)"),
            L.T("Derriba {0} bestias en zonas de caza"), L.T("Vence a {0} piloto(s) rival(es)"), L.T("Gana {0} medalla(s) en carreras") };
        /// <summary>
        /// Refresh draws the goal with rnd.Next(min, max + 1), so the maximum is inclusive; Kills,
        /// for example, gets 15 to 30.
        /// </summary>
        static readonly int[] DailyGoalMin = { 15, 1, 1, 2, 1, 8, 1, 1 };   // rangos al barajar
        static readonly int[] DailyGoalMax = { 30, 2, 1, 4, 2, 15, 1, 2 };
        /// <summary>
        /// Weekly goals are fixed per kind and never drawn at random.
        /// </summary>
        static readonly int[] WeeklyGoal = { 150, 6, 4, 12, 6, 80, 3, 5 };

        /// <summary>
        /// Countdown in unscaled seconds that throttles Update to one Check every two seconds.
        /// </summary>
        float tick;

        public static DailySystem Instance { get; private set; }
        void Awake() { Instance = this; }
        /// <summary>
        /// Clears Instance only when it still points here, so a newer instance that registered in
        /// Awake keeps it.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Días desde el 5 de enero de 2026.</summary>
        public static int Today => unchecked((int)(GameClock.Now.Date - new System.DateTime(2026, 1, 5)).TotalDays);
        /// <summary>
        /// Week index is the day count floored by 7, so days 0–6 are week 0 and day 13 is week 1.
        /// </summary>
        public static int ThisWeek => Mathf.FloorToInt(Today / 7f);

        static bool KindOn(Kind k)                   // solo entran misiones cuyo sistema está a la vista
        {
            // Kills has no gate and always returns true, which is why Refresh falls back to it
            // when no other kind fits.
            switch (k)
            {
                case Kind.Dungeon: return Content.On(Content.Feature.Mazmorras);
                case Kind.HuntKills: return Content.On(Content.Feature.ZonasCaza);
                case Kind.Rivals: return Content.On(Content.Feature.Rivales);
                case Kind.Races: return Content.On(Content.Feature.Carreras);
                case Kind.Expedition: return Content.On(Content.Feature.Expediciones);
                case Kind.Forge: return Content.On(Content.Feature.Forja);
                case Kind.Tame: return Content.On(Content.Feature.Doma);
                default: return true;
            }
        }

        /// <summary>
        /// Returns lifetime totals; mission progress is the difference from the baseline stored at
        /// shuffle time.
        /// </summary>
        public static int Counter(PlayerProfile p, int kind)
        {
            switch ((Kind)kind)
            {
                case Kind.Kills: return p.kills;
                case Kind.Tame: return p.tamedCount;
                case Kind.Dungeon: return p.dungeonClears;
                case Kind.Forge: return p.forgeRolls;
                case Kind.Expedition: return p.expeditionsDone;
                case Kind.HuntKills: return p.huntKills;
                case Kind.Rivals: return p.rivalWins;
                case Kind.Races: return p.raceMedals;
                default: return 0;
            }
        }

        /// <summary>
        /// Clamping the kind means an out-of-range value shows the last description instead of
        /// throwing.
        /// </summary>
        public static string Text(int kind, int goal) => string.Format(Desc[Mathf.Clamp(kind, 0, Desc.Length - 1)], goal);

        static void Ensure(DailyState s)             // retrocompatible: rehace los arrays de tamaño incorrecto
        {
            // Resetting day or week to -1 makes the same Refresh call refill the rebuilt arrays at
            // once.
            if (s.dKind == null || s.dKind.Length != 3) { s.dKind = new int[3]; s.dGoal = new int[3]; s.dBase = new int[3]; s.dDone = new bool[3]; s.day = -1; }
            if (s.wKind == null || s.wKind.Length != 2) { s.wKind = new int[2]; s.wGoal = new int[2]; s.wBase = new int[2]; s.wDone = new bool[2]; s.week = -1; }
        }

        public static void Refresh(PlayerProfile p)  // baraja al cambiar la fecha; la racha NO cambia al cambiar de día
        {
            if (p.daily == null) p.daily = new DailyState();
            DailyState s = p.daily; Ensure(s);
            int day = Today, week = ThisWeek;
            if (s.day != day)
            {
                s.day = day; s.dayBonus = false;
                // Seeding from the day index gives the same draws on every call that day, so the
                // missions stay stable between sessions.
                System.Random rnd = new System.Random(day * 7919 + 13);
                List<int> used = new List<int>();
                for (int i = 0; i < 3; i++)          // el 1º del día, derribar bestias; el 2º y 3º, al azar
                {
                    // At most 40 draws.
                    int tries = 40; int kind;
                    do
                    {
                        // Slot 0 is always Kills; the other slots draw from 1 up to Desc.Length -
                        // 1, because the upper bound of Next is exclusive.
                        kind = i == 0 ? 0 : rnd.Next(1, Desc.Length);
                        if (!used.Contains(kind) && KindOn((Kind)kind) && kind != (int)Kind.Rivals) break;  // los rivales no entran en las diarias
                        tries--;
                    } while (tries > 0);
                    // After 40 rejected draws the slot falls back to Kills, even if slot 0 already
                    // holds it.
                    if (tries <= 0) kind = 0;         // sin nada desbloqueado: siempre puede ser cazar bestias
                    used.Add(kind);
                    // The goal is drawn from the same generator right after the kind, so the whole
                    // sequence of draws stays deterministic.
                    s.dKind[i] = kind; s.dGoal[i] = rnd.Next(DailyGoalMin[kind], DailyGoalMax[kind] + 1);
                    // The baseline snapshot means only actions taken after the shuffle count
                    // toward this mission.
                    s.dBase[i] = Counter(p, kind); s.dDone[i] = false;
                }
            }
            if (s.week != week)
            {
                s.week = week;
                System.Random rnd = new System.Random(week * 104729 + 7);
                int k0 = 0; int tries = 0;
                // Unlike the daily slots, the weekly draws can pick Rivals.
                do { k0 = rnd.Next(0, Desc.Length); if (KindOn((Kind)k0)) break; } while (++tries < 40);
                if (tries >= 40) k0 = 0;             // cazar bestias siempre está disponible
                tries = 0;
                int k1; do { k1 = rnd.Next(0, Desc.Length); if (k1 != k0 && KindOn((Kind)k1)) break; } while (++tries < 40);
                // If 40 draws find no second kind, this takes the first unlocked kind other than
                // k0; if none exists, both weekly slots share k0.
                if (tries >= 40) { k1 = k0; for (int k = 0; k < Desc.Length; k++) if (k != k0 && KindOn((Kind)k)) { k1 = k; break; } }
                int[] ks = { k0, k1 };
                for (int i = 0; i < 2; i++)
                {
                    s.wKind[i] = ks[i]; s.wGoal[i] = WeeklyGoal[ks[i]];
                    s.wBase[i] = Counter(p, ks[i]); s.wDone[i] = false;
                }
            }
        }

        public static int Progress(PlayerProfile p, bool weekly, int i)
        {
            DailyState s = p.daily;
            int kind = weekly ? s.wKind[i] : s.dKind[i], b = weekly ? s.wBase[i] : s.dBase[i], goal = weekly ? s.wGoal[i] : s.dGoal[i];
            // Example: baseline 40 kills, counter now 63, goal 20 gives 23, clamped to 20.
            return Mathf.Clamp(Counter(p, kind) - b, 0, goal);
        }

        /// <summary>
        /// Level of the active beast, or 1 when there is none; the credit rewards scale with it.
        /// </summary>
        static int PlayerLevel(PlayerProfile p) { BeastData a = p.ActiveBeast; return a != null ? a.level : 1; }
        /// <summary>
        /// At level 5 this is 300 + 5 × 40 = 500, passed through Econ.Cr.
        /// </summary>
        public static int DailyCredits(PlayerProfile p) => Econ.Cr(300 + PlayerLevel(p) * 40);
        public static int WeeklyCredits(PlayerProfile p) => Econ.Cr(2000 + PlayerLevel(p) * 200);

        void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.Profile == null || gm.InTitle) return;
            // Unscaled time keeps the checks running while the time scale is 0.
            tick -= Time.unscaledDeltaTime;
            if (tick > 0f) return;
            tick = 2f; Check(gm);
        }

        /// <summary>Entrega los premios de las misiones cumplidas.</summary>
        public static void Check(GameManager gm)
        {
            // Refresh runs first, so after midnight the new day's missions are checked against
            // fresh baselines, and unfinished missions from the previous day pay nothing.
            PlayerProfile p = gm.Profile; Refresh(p); DailyState s = p.daily;
            bool changed = false;
            for (int i = 0; i < 3; i++)              // las diarias de una en una
            {
                if (s.dDone[i] || Progress(p, false, i) < s.dGoal[i]) continue;
                s.dDone[i] = true; changed = true; s.dailyDone++;
                int cr = DailyCredits(p); p.credits += cr; p.scrap += 19;
                gm.Toast(L.T("¡Misión diaria cumplida! ") + Text(s.dKind[i], s.dGoal[i]) + " → +" + cr + L.T(" cr, +19 chatarra"), 5f);
                Sfx.Play2D(Sfx.Mission, 0.8f);
            }
            // dayBonus makes the full-set reward pay once per day, even though Check runs every
            // two seconds.
            if (!s.dayBonus && s.dDone[0] && s.dDone[1] && s.dDone[2])
            {
                s.dayBonus = true; changed = true;
                // The streak grows only when the previous full set was completed yesterday;
                // otherwise it restarts at 1.
                s.streak = s.lastStreakDay == s.day - 1 ? s.streak + 1 : 1; s.lastStreakDay = s.day;
                s.bestStreak = Mathf.Max(s.bestStreak, s.streak);
                // Integer math: streaks 1–4 give 1 fragment (4 × 2 / 5 = 1), and 5 or more give 2,
                // because the streak is capped at 7 here (7 × 2 / 5 = 2).
                int frag = Mathf.Max(1, Mathf.Min(s.streak, 7) * 2 / 5);
                p.fragments += frag; string extra = "";
                // Grants a core on every multiple of 7, at streaks 7, 14, 21 and so on.
                if (s.streak % 7 == 0) { p.ancientCores++; extra = L.T(" y un Núcleo Antiguo (¡7 días seguidos!)"); }
                gm.Say(L.T("¡Las 3 diarias listas! Racha de ") + s.streak + L.T(" día(s): +") + frag + L.T(" fragmentos") + extra + L.T(". Mañana hay nuevas."), 7f, true);
            }
            for (int i = 0; i < 2; i++)             // semanales: cerrar las 2 da un Núcleo Antiguo
            {
                if (s.wDone[i] || Progress(p, true, i) < s.wGoal[i]) continue;
                s.wDone[i] = true; changed = true; s.weeklyDone++;
                int cr = WeeklyCredits(p); p.credits += cr; p.fragments += 2; string extra = "";
                // This check runs right after each slot is marked done, so the core is granted
                // once, on whichever call completes the second weekly.
                if (s.wDone[0] && s.wDone[1]) { p.ancientCores++; extra = L.T(" · ¡semana completa: +1 Núcleo Antiguo!"); }
                gm.Toast(L.T("¡Misión SEMANAL cumplida! ") + Text(s.wKind[i], s.wGoal[i]) + " → +" + cr + L.T(" cr, +2 fragmentos") + extra, 7f);
                Sfx.Play2D(Sfx.LevelUp, 0.8f);
            }
            // Saves only when a reward was granted, not on every two-second check.
            if (changed) gm.Save();
        }

        /// <summary>El panel de misiones diarias y semanales.</summary>
        public static void DrawPanel(GameManager gm)
        {
            PlayerProfile p = gm.Profile; Refresh(p); DailyState s = p.daily;
            System.DateTime now = GameClock.Now;
            // Time left until midnight of the GameClock date, which is when Today changes.
            System.TimeSpan left = now.Date.AddDays(1) - now;
            GUILayout.Label(L.T("<b>MISIONES DIARIAS</b>   ") + UIKit.Col(L.T("cambian en ") + (int)left.TotalHours + " h " + left.Minutes +
                L.T(" min · el premio se entrega solo al cumplirlas"), Color.gray), UIKit.Label);
            for (int i = 0; i < 3; i++)
                Row(Text(s.dKind[i], s.dGoal[i]), Progress(p, false, i), s.dGoal[i], s.dDone[i], DailyCredits(p) + L.T(" cr + 19 chatarra"));
            // The broken-streak note only warns; the stored streak keeps its value until the next
            // full set resets it to 1.
            GUILayout.Label(L.T("Racha: <b>") + s.streak + L.T("</b> día(s)") + (s.lastStreakDay < s.day - 1 && s.streak > 0 ? UIKit.Col(L.T(" (se cortó: hoy empieza de nuevo)"), new Color(1f, 0.5f, 0.4f)) : "") +
                "   " + UIKit.Col(L.T("Cumplir las 3 da fragmentos según tu racha (de 1 a 2) y cada 7 días un Núcleo Antiguo. Mejor racha: ") + s.bestStreak, Color.gray), UIKit.Small);
            GUILayout.Space(14);
            // When Today is a multiple of 7, this gives 7, not 0.
            int daysToNext = 7 - (Today % 7);
            GUILayout.Label(L.T("<b>MISIONES SEMANALES</b>   ") + UIKit.Col(L.T("cambian en ") + daysToNext + L.T(" día(s) (cada lunes)"), Color.gray), UIKit.Label);
            for (int i = 0; i < 2; i++)
                Row(Text(s.wKind[i], s.wGoal[i]), Progress(p, true, i), s.wGoal[i], s.wDone[i], WeeklyCredits(p) + L.T(" cr + 2 fragmentos"));
            GUILayout.Label(UIKit.Col(L.T("Cumplir las 2 semanales da además un Núcleo Antiguo. Hechas en total: ") + s.dailyDone + L.T(" diarias · ") + s.weeklyDone + L.T(" semanales."), Color.gray), UIKit.Small);
        }

        static void Row(string text, int prog, int goal, bool done, string reward)
        {
            GUILayout.BeginHorizontal(UIKit.Panel, GUILayout.Height(58));
            GUILayout.Label((done ? UIKit.Col("✓ ", new Color(0.5f, 1f, 0.5f)) : "") + "<b>" + text + "</b>\n" + UIKit.Col(L.T("Premio: ") + reward, Color.gray), UIKit.Label, GUILayout.Width(640));
            GUILayout.FlexibleSpace();
            // Moves the bar 14 pixels down from the rect that layout reserved.
            Rect r = GUILayoutUtility.GetRect(260, 22, GUILayout.Width(260), GUILayout.Height(22)); r.y += 14;
            UIKit.Fill(r, new Color(0, 0, 0, 0.5f));
            // The fill width is prog / goal, clamped to 0–1; a goal of 0 draws an empty bar
            // instead of dividing by zero.
            UIKit.Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(goal > 0 ? (float)prog / goal : 0), r.height), done ? new Color(0.4f, 0.9f, 0.4f) : UIKit.Accent);
            GUI.Label(new Rect(r.x, r.y - 1, r.width, r.height), "<b>" + prog + " / " + goal + "</b>", new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleCenter });
            GUILayout.EndHorizontal();
        }
    }
}
