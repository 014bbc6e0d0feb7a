/*
 * Tracks a player's military rank career: merits earned from activities build toward per-rank
 * thresholds, and reaching a threshold opens a promotion exam that raises the rank when passed.
 * Add feeds merits through a daily per-activity quota and then CheckReady, which announces once
 * that the next rank's merits are reached. CanTake, UseTry and Passed drive the exam flow. Daily
 * counters and per-rank lists live on PlayerProfile, and Ensure pads and resets them before any
 * indexed read. Reward, Greeting, DrawInsignia and the unlock checks turn the current rank into
 * text, cosmetics and a drawn badge.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // Carrera de Rangos.
    public static class Ranks
    {
        /// <summary>
        /// Enum values index ActivityNames and the profile's meritToday list, so the order here
        /// must match ActivityNames. Hunt must stay last, because Ensure sizes meritToday from it.
        /// </summary>
        public enum Activity { Story, Board, Alpha, BigBoss, Dungeon, Defense, Duel, Achievement, Hunt }

        /// <summary>
        /// Number of ranks, 0 to 13; Names, Group, MeritsFor and Exams each hold one entry per rank
        /// index.
        /// </summary>
        public const int Count = 14;
        public static readonly string[] Names = { L.T("Soldado"), L.T("Cabo"), L.T("Sargento Segundo"), L.T("Sargento Primero"),
            L.T("Subteniente"), L.T("Teniente"), L.T("Capitán Segundo"), L.T("Capitán Primero"), L.T("Mayor"),
            L.T("Teniente Coronel"), L.T("Coronel"), L.T("General Brigadier"), L.T("General de Brigada"), L.T("General de División") };
        /// <summary>
        /// Maps each rank index to a group from 0 to 3, which indexes GroupNames, InsigniaNames and
        /// GroupColors: ranks 0–3 are group 0, 4–7 group 1, 8–10 group 2 and 11–13 group 3.
        /// </summary>
        public static readonly int[] Group = { 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 3, 3, 3 };
        public static readonly string[] GroupNames = { L.T("Tropa"), L.T("Oficiales"), L.T("Jefes"), L.T("Generales") };
        public static readonly string[] InsigniaNames = { L.T("cintas"), L.T("barras"), L.T("estrellas"), L.T("águila") };
        public static readonly Color[] GroupColors = {
            new Color(0.55f, 0.85f, 0.45f), new Color(0.45f, 0.75f, 1f), new Color(1f, 0.65f, 0.3f), new Color(1f, 0.85f, 0.25f) };
        /// <summary>
        /// Total merits needed to take the exam for each rank; rank 0 needs nothing. Passed does
        /// not deduct merits, so the total only has to reach the threshold, e.g. at least 450 for
        /// rank 5.
        /// </summary>
        public static readonly int[] MeritsFor = { 0, 40, 100, 180, 300, 450, 650, 900, 1200, 1600, 2100, 2700, 3400, 4200 };

        /// <summary>
        /// Settings for the exam that promotes into one rank; RulesText turns the flags into a
        /// readable rule list.
        /// </summary>
        public class ExamDef
        {
            public string name;
            public bool big;                    // examen para oficial (encuentro temático)
            public ExamKind kind;
            // exploración (gancho al sistema de exámenes)
            public int dungeon;
            public int tier;
            public int level;
            public float levelFrac;             // >0: % del nivel máximo del bioma (re-escalado)
            /// <summary>
            /// With levelFrac set, the level is 100 × levelFrac rounded, then clamped between
            /// max(1, level) and 100: 0.48 gives 48 and 1.0 gives 100. Otherwise the fixed level is
            /// used as is.
            /// </summary>
            public int Level { get { return levelFrac > 0f ? Mathf.Clamp(Mathf.RoundToInt(100f * levelFrac), Mathf.Max(1, level), 100) : level; } }
            public int timeLimit;               // 0 = sin límite
            public bool noRepair;
            public bool elite;
            public bool soloBeast;
            public bool packOnly;               // solo con la manada: tu bestia no dispara
            public bool doubleBoss;
            public bool halfDamage;             // tu bestia pega la mitad: a mandar a tu manada (G)
            public int minCompanions;           // al menos N compañeras en tu grupo
        }
        public enum ExamKind { Rooms, Seals, Defense, Council }
        public enum ExamState { Ok, MaxRank, NoMerits, NoTries }
        /// <summary>
        /// Indexed by the target rank, so entry 0 is null because rank 0 is never reached by exam.
        /// The three big exams sit at 4, 8 and 11, the first rank of groups 1, 2 and 3.
        /// </summary>
        public static readonly Ranks.ExamDef[] Exams = new ExamDef[] {
            null,
            new ExamDef { name=L.T("Prueba de campo I"), dungeon=2, tier=0, level=10, timeLimit=600 },
            new ExamDef { name=L.T("Prueba de campo II"), dungeon=1, tier=0, level=15, timeLimit=600, noRepair=true },
            new ExamDef { name=L.T("Prueba de campo III"), dungeon=2, tier=0, level=20, timeLimit=540, elite=true },
            new ExamDef { name=L.T("Escuela de Oficiales"), big=true, kind=ExamKind.Seals, dungeon=0, tier=1, levelFrac=0.48f, timeLimit=720, noRepair=true },
            new ExamDef { name=L.T("Prueba de mando I"), dungeon=1, tier=1, levelFrac=0.56f, timeLimit=600, packOnly=true },
            new ExamDef { name=L.T("Prueba de mando II"), dungeon=2, tier=1, levelFrac=0.64f, timeLimit=540, soloBeast=true, noRepair=true },
            new ExamDef { name=L.T("Prueba de mando III"), dungeon=4, tier=1, levelFrac=0.72f, timeLimit=540, elite=true, doubleBoss=true },
            new ExamDef { name=L.T("Mando de Campaña"), big=true, kind=ExamKind.Defense, dungeon=1, tier=1, levelFrac=0.76f, halfDamage=true, minCompanions=2 },
            new ExamDef { name=L.T("Prueba de élite I"), dungeon=1, tier=2, levelFrac=0.84f, timeLimit=600, elite=true, noRepair=true, doubleBoss=true },
            new ExamDef { name=L.T("Prueba de élite II"), dungeon=4, tier=2, levelFrac=0.9f, timeLimit=480, elite=true, soloBeast=true },
            new ExamDef { name=L.T("Consejo de Guerra"), big=true, kind=ExamKind.Council, dungeon=4, tier=2, levelFrac=0.92f, timeLimit=720, elite=true, noRepair=true },
            new ExamDef { name=L.T("Prueba suprema I"), dungeon=2, tier=2, levelFrac=0.96f, timeLimit=480, elite=true, noRepair=true, doubleBoss=true },
            new ExamDef { name=L.T("Prueba suprema II"), dungeon=4, tier=2, levelFrac=1f, timeLimit=480, elite=true, noRepair=true, doubleBoss=true, soloBeast=true }
        };
        public static readonly string[] ActivityNames = { L.T("misión de historia"), L.T("encargo del tablón"), L.T("Alfa de zona"), L.T("jefe de mundo"), L.T("mazmorra"), L.T("defensa"), L.T("duelo"), L.T("logro"), L.T("cacería especial") };

        /// <summary>
        /// Rank numbers that Reward checks to list a feature unlock when exactly that rank is
        /// reached.
        /// </summary>
        public const int HighRankBoard = 4;     // encargos de alto rango desde Teniente
        public const int SpecialHunt = 8;       // cacerías especiales desde Mayor
        public const int StatueRank = 13;       // estatua en la plaza
        /// <summary>
        /// Ceiling for merits granted retroactively by Migrate; it equals the threshold for rank 3.
        /// </summary>
        public const int RetroMeritCap = 180;
        /// <summary>
        /// TriesPerDay is the daily exam attempt limit per rank, and FullPerDay the number of
        /// full-value merit awards per activity per day.
        /// </summary>
        public const int TriesPerDay = 3, FullPerDay = 3;
        /// <summary>
        /// Rank ceiling in demo builds, applied through MaxRank.
        /// </summary>
        public const int DemoMaxRank = 2;
        /// <summary>
        /// Item ids of the first rank-locked paint and decal; that id and the three after it map in
        /// order onto PaintAtRank and DecalAtRank.
        /// </summary>
        public const int FirstPaint = 31, FirstDecal = 12;
        private static readonly int[] PaintAtRank = { 3, 7, 10, 13 };    // dorada, azul, roja, ébano
        private static readonly int[] DecalAtRank = { 1, 4, 8, 11 };     // cintas, barras, estrellas, águila
        /// <summary>
        /// Highest rank reachable; CheckReady and CanTake offer no exam beyond it.
        /// </summary>
        public static int MaxRank { get { return Content.IsDemo ? DemoMaxRank : StatueRank; } }

        /// <summary>
        /// A null profile reads as rank 0, and stored ranks are clamped to 0–13, so every array
        /// lookup by rank stays in range.
        /// </summary>
        public static int Rank(PlayerProfile p) { return p == null ? 0 : Mathf.Clamp(p.rank, 0, StatueRank); }
        public static string Name(PlayerProfile p) { return Names[Rank(p)]; }
        public static int GroupOf(PlayerProfile p) { return Group[Rank(p)]; }
        public static Color ColorOf(PlayerProfile p) { return GroupColors[GroupOf(p)]; }

        /// <summary>
        /// Joins a phrase for each set flag with a middle dot. The time is shown in whole minutes,
        /// so 540 s shows as 9 min. A null exam or one with no flags gives an empty string.
        /// </summary>
        public static string RulesText(ExamDef e)
        {
            if (e == null) return "";
            List<string> l = new List<string>();
            if (e.timeLimit > 0) l.Add(L.T("tiempo límite ") + (e.timeLimit / 60) + " min");
            if (e.noRepair) l.Add(L.T("sin reparar adentro (ni kits ni curación)"));
            if (e.elite) l.Add(L.T("todos los enemigos son élite"));
            if (e.soloBeast) l.Add(L.T("solo tu bestia, sin compañeras"));
            if (e.packOnly) l.Add(L.T("solo con la manada: tu bestia no dispara"));
            if (e.doubleBoss) l.Add(L.T("jefe doble"));
            if (e.halfDamage) l.Add(L.T("tu bestia pega la mitad: manda a tu manada con G"));
            if (e.minCompanions > 0) l.Add(L.T("lleva al menos ") + e.minCompanions + L.T(" compañeras"));
            return string.Join(" · ", l.ToArray());
        }

        /// <summary>
        /// Must run before the profile's merit and exam lists are indexed. It creates any null list
        /// and pads it to one slot per activity or per rank. When Commander.TodayKey differs from
        /// the stored day, it zeroes the daily counters, so counts reset on the first call of a new
        /// day.
        /// </summary>
        private static void Ensure(PlayerProfile p)
        {
            if (p.meritToday == null) p.meritToday = new List<int>();
            while (p.meritToday.Count < (int)Activity.Hunt + 1) p.meritToday.Add(0);
            if (p.examBest == null) p.examBest = new List<int>();
            while (p.examBest.Count < Count) p.examBest.Add(0);
            if (p.examTries == null) p.examTries = new List<int>();
            while (p.examTries.Count < Count) p.examTries.Add(0);
            int today = Commander.TodayKey();
            if (p.meritDay != today) { p.meritDay = today; for (int i = 0; i < p.meritToday.Count; i++) p.meritToday[i] = 0; }
            if (p.examDay != today) { p.examDay = today; for (int i = 0; i < p.examTries.Count; i++) p.examTries[i] = 0; }
        }

        /// <summary>
        /// Ignores a non-positive amount or a missing profile. For every activity except
        /// Achievement, the first FullPerDay awards of the day pay in full and later ones pay half,
        /// rounded up and at least 1: a fourth 15-merit award gives 8. It then checks whether the
        /// next exam is now open.
        /// </summary>
        public static void Add(GameManager gm, Activity a, int amount)
        {
            if (gm == null || gm.Profile == null || amount <= 0) return;
            PlayerProfile p = gm.Profile; Ensure(p);
            int i = (int)a;
            // Los logros no cuentan contra el cupo ni se recortan.
            if (a != Activity.Achievement)
            {
                if (p.meritToday[i] >= FullPerDay) amount = Mathf.Max(1, Mathf.CeilToInt(amount * 0.5f));
                // The counter is raised after the check, so it reaches 3 only once three full
                // awards have been paid.
                p.meritToday[i]++;
            }
            p.merits += amount;
            gm.Toast("+" + amount + L.T(" Méritos (") + ActivityNames[i] + ")", 3f);
            CheckReady(gm);
        }

        /// <summary>
        /// Announces readiness for the next rank only once. rankReadyNotified holds the highest
        /// rank already announced, so later merit gains do not repeat the message.
        /// </summary>
        private static void CheckReady(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            int next = Rank(p) + 1;
            // Stops at the rank ceiling, or while merits are still below the next threshold.
            if (next >= Count || next > MaxRank || p.merits < MeritsFor[next]) return;
            if (p.rankReadyNotified >= next) return;
            p.rankReadyNotified = next;
            ExamDef e = Exams[next];
            gm.Say(L.T("¡Ya tengo los Méritos para ") + Names[next] + L.T("! Me toca presentar ")
                + (e.big ? L.T("el examen grande \"") + e.name + "\"" : L.T("la ") + e.name) + L.T(" en el Campo de Pruebas, a las afueras del pueblo (puerta este)."), 9f, true);
            Sfx.Play2D(Sfx.Mission);
        }

        /// <summary>
        /// One-time conversion for profiles whose ranksVer is below 1. It estimates merits from
        /// past progress, caps the estimate at RetroMeritCap, keeps the larger of that and any
        /// existing merits, and resets rank to 0. Example: storyStep 4 and 10 bounties give 60 + 30
        /// = 90.
        /// </summary>
        public static void Migrate(PlayerProfile p)
        {
            if (p == null || p.ranksVer >= 1) return;
            int e = 15 * p.storyStep + 3 * p.bountiesDone + 6 * p.dungeonClears
                + 20 * (p.titansKilled + p.worldBosses + p.leviathans) + 8 * p.campDefenses
                + 5 * (p.achievements != null ? p.achievements.Count : 0) + 2 * p.duelWins;
            p.merits = Mathf.Max(p.merits, Mathf.Min(RetroMeritCap, e));
            p.rank = 0;
            p.ranksVer = 1;
        }

        /// <summary>
        /// Checks the rank ceiling, then merits, then today's tries for the next rank, in that
        /// order. e and next are set before the checks, so a refused caller still gets the next
        /// exam; e is null only past the last rank.
        /// </summary>
        public static ExamState CanTake(PlayerProfile p, out ExamDef e, out int next)
        {
            Ensure(p);
            next = Rank(p) + 1;
            e = next < Count ? Exams[next] : null;
            if (next >= Count || next > MaxRank) return ExamState.MaxRank;
            if (p.merits < MeritsFor[next]) return ExamState.NoMerits;
            if (p.examTries[next] >= TriesPerDay) return ExamState.NoTries;
            return ExamState.Ok;
        }
        /// <summary>
        /// r is a rank index from 0 to 13; the result never goes below 0.
        /// </summary>
        public static int TriesLeft(PlayerProfile p, int r) { Ensure(p); return Mathf.Max(0, TriesPerDay - p.examTries[r]); }
        /// <summary>
        /// Counts an attempt against today's limit for rank r; Ensure resets the counter when the
        /// day changes.
        /// </summary>
        public static void UseTry(PlayerProfile p, int r) { Ensure(p); p.examTries[r]++; }
        public static int Best(PlayerProfile p, int r) { Ensure(p); return p.examBest[r]; }

        /// <summary>
        /// Keeps the lowest time for rank r, where 0 means no time yet. It promotes only when r is
        /// exactly the next rank, so replaying an exam already passed just updates its best time. A
        /// promotion announces the new rank with its Reward text and saves the profile.
        /// </summary>
        public static void Passed(GameManager gm, int r, int seconds)
        {
            PlayerProfile p = gm.Profile; Ensure(p);
            if (p.examBest[r] == 0 || seconds < p.examBest[r]) p.examBest[r] = seconds;
            if (r != Rank(p) + 1) return;
            p.rank = r;
            string rew = Reward(r);
            gm.Say(L.T("Comandante Vega: \"¡Aprobado en ") + Clock(seconds) + L.T("! Desde hoy eres ") + Names[r] + L.T(" del Cuerpo de Pilotos.\"")
                + (rew != "" ? L.T(" Desbloqueas: ") + rew + "." : ""), 10f, true);
            Sfx.Play2D(Sfx.LevelUp);
            gm.Save();
        }
        /// <summary>
        /// Formats seconds as minutes and two-digit seconds, e.g. 125 gives 2:05.
        /// </summary>
        public static string Clock(int s) { return (s / 60) + ":" + (s % 60).ToString("00"); }
        /// <summary>
        /// Paint ids FirstPaint to FirstPaint+3 unlock at ranks 3, 7, 10 and 13, and any other id
        /// returns false. DecalUnlocked works the same way from FirstDecal, with ranks 1, 4, 8 and
        /// 11.
        /// </summary>
        public static bool PaintUnlocked(PlayerProfile p, int paint) { int i = paint - FirstPaint; return i >= 0 && i < 4 && Rank(p) >= PaintAtRank[i]; }
        public static bool DecalUnlocked(PlayerProfile p, int decal) { int i = decal - FirstDecal; return i >= 0 && i < 4 && Rank(p) >= DecalAtRank[i]; }
        /// <summary>
        /// Adds the title of every rank from 1 up to the current one, skipping titles already in
        /// the list; rank 0 adds nothing.
        /// </summary>
        public static void AddTitles(PlayerProfile p, List<string> l) { for (int r = 1; r <= Rank(p); r++) if (!l.Contains(Names[r])) l.Add(Names[r]); }

        /// <summary>
        /// Lists what reaching rank r unlocks: its title, any decal or paint whose unlock rank
        /// equals r, and the board, hunt or statue feature. Example: r=4 gives the Subteniente
        /// title, the second decal with the bars insignia, and high-rank board jobs.
        /// </summary>
        public static string Reward(int r)
        {
            List<string> s = new List<string>();
            s.Add(L.T("título \"") + Names[r] + "\"");
            for (int i = 0; i < 4; i++)
            {
                if (DecalAtRank[i] == r) s.Add(L.T("calcomanía ") + Decals.Names[FirstDecal + i] + " (" + InsigniaNames[i] + ")");
                if (PaintAtRank[i] == r) s.Add(L.T("pintura ") + Paints.Names[FirstPaint + i]);
            }
            if (r == HighRankBoard) s.Add(L.T("encargos de alto rango en el tablón"));
            if (r == SpecialHunt) s.Add(L.T("cacerías especiales"));
            if (r == StatueRank) s.Add(L.T("tu estatua en la plaza"));
            return string.Join(", ", s.ToArray());
        }
        /// <summary>
        /// Lower-case rank name used to address the player; rank 0 uses a fixed word.
        /// </summary>
        public static string Address(PlayerProfile p) { return Rank(p) == 0 ? L.T("soldado") : Names[Rank(p)].ToLower(); }
        /// <summary>
        /// The greeting grows more formal with each rank group; rank 0 has its own line, separate
        /// from the rest of group 0.
        /// </summary>
        public static string Greeting(PlayerProfile p)
        {
            int r = Rank(p);
            if (r == 0) return L.T("Firmes, soldado.");
            if (Group[r] == 0) return L.T("Descanse, ") + Names[r].ToLower() + ".";
            if (Group[r] == 1) return L.T("Bienvenido, ") + Names[r].ToLower() + L.T(". Lo escucho.");
            if (Group[r] == 2) return L.T("A sus órdenes, ") + Names[r].ToLower() + ".";
            return L.T("¡Atención todos! Presente ") + Names[r].ToLower() + L.T(". Es un honor, mi general.");
        }

        /// <summary>
        /// Draws the rank badge inside r on a translucent dark panel, in the group colour. pos is
        /// the rank's place within its group, counted from 1 and found by scanning Group for the
        /// group's first rank: rank 9 is in group 2, which starts at 8, so pos is 2.
        /// </summary>
        public static void DrawInsignia(Rect r, PlayerProfile p)
        {
            int rank = Rank(p);
            int grp = Group[rank];
            int first = 0;
            for (int i = 0; i < Count; i++) if (Group[i] == grp) { first = i; break; }
            int pos = rank - first + 1;
            Color c = GroupColors[grp];
            Color panel = new Color(0f, 0f, 0f, 0.55f);
            UIKit.Fill(r, panel);
            float cx = r.x + r.width * 0.5f, cy = r.y + r.height * 0.5f;
            switch (grp)
            {
                case 0:
                    // Group 0 stacks one horizontal stripe per rank, 5 px apart; rank 0 gets a
                    // single thin centred line instead.
                    if (rank == 0) { UIKit.Fill(new Rect(r.x + 4f, cy - 1f, r.width - 8f, 2f), c); return; }
                    for (int i = 0; i < rank; i++) UIKit.Fill(new Rect(r.x + 4f, r.y + 4f + i * 5, r.width - 8f, 3f), c);
                    break;
                case 1:
                    // Group 1 draws one vertical bar per pos, 6 px apart.
                    for (int i = 0; i < pos; i++) UIKit.Fill(new Rect(r.x + 5f + i * 6, r.y + 4f, 3f, r.height - 8f), c);
                    break;
                case 2:
                    // Group 2 draws one small square per pos, 8 px apart along the centre line.
                    for (int i = 0; i < pos; i++) UIKit.Fill(new Rect(r.x + 3f + i * 8, cy - 3f, 6f, 6f), c);
                    break;
                default:
                    // Group 3 draws a crossbar and a central post, plus one small mark per pos
                    // along the bottom.
                    UIKit.Fill(new Rect(r.x + 3f, r.y + 5f, r.width - 6f, 3f), c);
                    UIKit.Fill(new Rect(cx - 2f, r.y + 3f, 4f, r.height - 10f), c);
                    for (int i = 0; i < pos; i++) UIKit.Fill(new Rect(r.x + 4f + i * 7, r.y + r.height - 6f, 4f, 3f), c);
                    break;
            }
        }
    }
}
