using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Las cinco academias de Meca Metropolis y su progreso: cada semana hay un pergamino de tres
    /// encargos de tu academia y un premio por completarlos todos. Los encargos se cuentan donde ya juegas (forja, torre,
    /// arena, domas, expediciones…); completarlos da reputación con la guild y XP de comandante.
    /// </summary>
    public static class Guilds
    {
        public const int Count = 5;                                    // academias llenas, listas para elegir

        // ---------------------------------------------------------------
        // Bonus pasivos: con cada rango, títulos, pinturas, una calcomanía y más compañeras con IA.
        // ---------------------------------------------------------------

        public const int TaskRep = 50, AllDoneRep = 50;    // reputación por encargo y porque completes los tres
        /// <summary>
        /// Each academy owns two consecutive paint ids after FirstPaint and one decal id after
        /// FirstDecal. For example, academy 3's second paint is 21 + 2*2 + 1 = 26, so paints span
        /// 21..30 and decals 7..11.
        /// </summary>
        public const int FirstPaint = 21, FirstDecal = 7;  // primera pintura y primera calcomanía de las academias
        public static readonly string[] Names = new[] {
"", L.T("Academia de Forja"), L.T("Academia de Mecánica"),L.T("Academia de Domadores"),L.T("Academia de Exploradores"),L.T("Academia de Cazadores") };

        /// <summary>
        /// Index 0 of these per-academy arrays is a blank entry, so academy numbers 1..5 index them
        /// directly and 0 means no academy.
        /// </summary>
        public static readonly string[] Leaders = new[] { "", L.T("Herrera Brunilda"), L.T("Ingeniero Ramiro"), L.T("Abuelo Tomé"),
L.T("Rastreadora Luna"), L.T("Maestra Kira") };
        public static readonly string[] SpecOf = new[] { "", L.T("Herrero"),    // nombre de la especialidad, para el emblema
            L.T("Mecánico"), L.T("Domador"), L.T("Explorador"),L.T("Táctico") };
        public static readonly Color[] Colors = {
            Color.white, new Color(1f,.8f,.3f), new Color(.5f,.8f,1f), new Color(.4f,1f,.55f), new Color(.95f,.65f,.35f), new Color(1f,.45f,.3f) };

        /// <summary>Los tipos de encargo que cuentan para las academias.</summary>
        public enum Task { Kill, Elite, Titan, Rival, Tame, Arena, Race, Forge, Dungeon, Tower, Repair, Gadget,
Overdrive, Vein, Expedition, Treasure }
        public class TaskDef { public Task task; public int goal; public string text; }

        /// <summary>
        /// Tasks[0] is empty so academy 0 has nothing to track. Every academy has exactly three
        /// tasks, matching the three guildProg slots and the claim bits checked against 0x7.
        /// </summary>
        public static readonly TaskDef[][] Tasks = {
            new TaskDef[0],
            new[] { new TaskDef { task=Task.Forge, goal=6, text=L.T("Forja 6 piezas") },
                new TaskDef { task=Task.Dungeon, goal=2, text=L.T("Completa 2 mazmorras")},
                new TaskDef { task=Task.Tower, goal=10, text=L.T("Supera 10 pisos de la torre") } },
            new[] { new TaskDef { task=Task.Repair, goal=5, text=L.T("Repara a tus bestias 5 veces") },
                new TaskDef { task=Task.Gadget, goal=15, text=L.T("Usa 15 gadgets")},
                new TaskDef { task=Task.Overdrive, goal=10, text=L.T("Activa el overdrive 10 veces") } },
            new[] { new TaskDef { task=Task.Tame, goal=2, text=L.T("Doma 2 bestias") },
                new TaskDef { task=Task.Arena, goal=10, text=L.T("Supera 10 oleadas en la arena") },
                new TaskDef { task=Task.Race, goal=2, text=L.T("Gana 2 medallas en carreras") } },
            new[] { new TaskDef { task=Task.Vein, goal=20, text=L.T("Recolecta 20 vetas") },
                new TaskDef { task=Task.Expedition, goal=3, text=L.T("Termina 3 expediciones")},
                new TaskDef { task=Task.Treasure, goal=5, text=L.T("Abre 5 tesoros o nidos") } },
            new[] { new TaskDef { task=Task.Kill, goal=40, text=L.T("Derriba 40 bestias salvajes") },
                new TaskDef { task=Task.Elite, goal=4, text=L.T("Derriba 4 élites")},
                new TaskDef { task=Task.Rival, goal=2, text=L.T("Vence a 2 pilotos rivales o titanes") } },
        };

        // reputación mínima de cada rango (del 1 al 5): 0-100, 100-250, 250-500, 500-900
        public static readonly int[] RankRep = { 0, 100, 250, 500, 900 };

        public static readonly string[] TitleRank1 = { "", L.T("Aprendiz de la Forja"), L.T("Aprendiz de taller"), L.T("Aprendiz domador"),
L.T("Rastreador novato"), L.T("Cadete de caza") };
        public static readonly string[] TitleRank5 = { "", L.T("Maestro herrero"), L.T("Maestro mecánico"), L.T("Gran domador"),
L.T("Maestro explorador"), L.T("Maestro táctico") };

        /// <summary>Pintura y calcomanía que da cada academia: una pintura con el rango 2 y otra con el 4; la
        /// calcomanía con el 3.</summary>
        public static int PaintFor(int a, int which) => FirstPaint + (a - 1) * 2 + which;
        public static int DecalFor(int a) => FirstDecal + (a - 1);

        /// <summary>¿Están activas las academias?</summary>
        public static bool Enabled => Content.On(Content.Feature.Gremios);

        static PlayerProfile P => GameManager.Instance != null ? GameManager.Instance.Profile : null;

        // ------------------------------------------------------------------
        // Estado
        // ------------------------------------------------------------------
        static void Ensure(PlayerProfile p)
        {
            // Pads older saves so guildRep always has slots 0..5 and guildProg slots 0..2 before
            // anything indexes them.
            if (p.guildRep == null) p.guildRep = new List<int>();
            while (p.guildRep.Count < 6) p.guildRep.Add(0);
            if (p.guildProg == null) p.guildProg = new List<int>();
            while (p.guildProg.Count < 3) p.guildProg.Add(0);
        }

        /// <summary>Paso de las guilds antiguas a las academias. La reputación de las tres guilds de antes
        /// pasa a su academia, los compañeros que ya tenían se conservan como tope y, si ya tenían guild o
        /// reputación, se marca el cambio de especialidad gratis.</summary>
        public static void Migrate(PlayerProfile p)
        {
            // Runs once per profile, because academyVer is set to 1 at the end.
            if (p == null || p.academyVer >= 1) return;
            var old = p.guildRep ?? new List<int>();
            // Missing entries of a short or null old list read as 0.
            int Old(int i) => i < old.Count ? old[i] : 0;
            bool veteran = p.guild != 0 || Old(1) + Old(2) + Old(3) > 0;
            var r = new List<int> { 0, 0, 0, 0, 0, 0 };
            // Old guilds 1, 2 and 3 hand their reputation to academies 5, 3 and 1 respectively.
            r[5] = Old(1); r[3] = Old(2); r[1] = Old(3);       // cada guild antigua pasa su reputación a una academia
            p.guildRep = r; p.guild = 0; p.guildWeek = 0; p.guildClaimed = 0;
            p.guildProg = new List<int> { 0, 0, 0 };
            // Los compañeros que ya tenían no se pierden: legacyCompanions guarda cuántos había como tope.
            if (p.beasts != null && p.beasts.Count > 0 && (veteran || p.cmdLevel > 1)) {
                // The companion count is taken after normalising, and becomes the floor that
                // CompanionSlots honours.
                p.NormalizeCompanions();
                p.legacyCompanions = p.companionUids.Count;
                if (veteran) p.specFreeChange = true;
            }
            p.academyVer = 1;
        }

        /// <summary>La guild que cuenta ahora mismo: 0 sin academia, o la de tu especialidad.</summary>
        public static int Current(PlayerProfile p) => p != null && Enabled ? Mathf.Clamp(p.spec, 0, 5) : 0;
        public static int Rep(PlayerProfile p, int a) { Ensure(p); return a >= 1 && a <= 5 ? p.guildRep[a] : 0; }
        /// <summary>
        /// Rank is the number of thresholds reached. Any non-negative reputation gives at least
        /// rank 1, and 250 reaches 0, 100 and 250, giving rank 3.
        /// </summary>
        public static int Rank(PlayerProfile p, int a)
        {
            if (p == null || a <= 0 || a > 5) return 0;
            int rp = Rep(p, a), r = 0;
            for (int i = 0; i < RankRep.Length; i++) if (rp >= RankRep[i]) r = i + 1;
            return r;
        }
        public static int BestRank(PlayerProfile p) { int b = 0; if (p != null) for (int a = 1; a <= 5; a++) b = Mathf.Max(b, Rank(p, a)); return b; }

        /// <summary>Compañeras con IA según tu mejor rango en cualquier academia: una, y otra más con los rangos
        /// 2, 4 y 5. Sin academias, dos.</summary>
        public static int RankSlots(PlayerProfile p)
        {
            // With academies off the allowance is a flat 2. Otherwise best rank 0-1 gives 1 slot,
            // 2-3 gives 2, 4 gives 3 and 5 gives 4.
            if (!Enabled) return 2;
            int b = BestRank(p);
            return 1 + (b >= 2 ? 1 : 0) + (b >= 4 ? 1 : 0) + (b >= 5 ? 1 : 0);
        }
        /// <summary>Entre 1 y 4, y nunca menos de los compañeros que ya se tenían antes de las academias.</summary>
        public static int CompanionSlots(PlayerProfile p)
        {
            if (p == null) return 1;
            // Inherited companions can raise the allowance above the rank value. For example, rank
            // 2 with legacyCompanions 3 gives 3.
            return Mathf.Clamp(Mathf.Max(RankSlots(p), p.legacyCompanions), 1, 4);
        }

        /// <summary>Compañeras con IA que caben en una partida en línea: las que puedes llevar, sin pasar de cinco
        /// contando a los jugadores.</summary>
        public static int OnlineAISlots(PlayerProfile p, int realPlayers)
            => Mathf.Max(0, Mathf.Min(CompanionSlots(p), 5 - Mathf.Max(1, realPlayers)));
        // Cuantas más compañeras en el campo, menos pega cada una (-10 % por cada una extra, hasta -30 %).
        // Con una sola queda igual.
        public static float CompanionDamageMult(int companionsInField) => 1f - 0.1f * Mathf.Clamp(companionsInField - 1, 0, 3);
        /// <summary>Al quitar un compañero, el tope heredado no pasa de los que quedan.</summary>
        public static void OnCompanionRemoved(PlayerProfile p)
        {
            // The inherited floor only ever shrinks. If 3 were inherited and 2 companions remain,
            // it drops to 2 and never returns.
            if (p == null || p.legacyCompanions <= 0) return;
            p.NormalizeCompanions();
            p.legacyCompanions = Mathf.Min(p.legacyCompanions, p.companionUids.Count);
        }
        public static string NextSlotText(PlayerProfile p)
        {
            int n = CompanionSlots(p);
            if (n >= 4) return L.T("Compañeras con IA: ")+n+L.T(" (máximo)");
            // These ranks mirror the RankSlots thresholds: 1 slot points to rank 2, 2 slots to
            // rank 4, and 3 slots to rank 5.
            int to = n <= 1 ? 2 : n == 2 ? 4 : 5;
            return L.T("Compañeras con IA: ")+n+L.T(" · la siguiente en rango ")+to+L.T(" de cualquier Academia");
        }

        /// <summary>¿Ya has alcanzado el rango con el que se gana la pintura o la calcomanía de una academia?</summary>
        public static bool PaintUnlocked(PlayerProfile p, int paint)
        {
            // A paint id matches at most one academy entry: the first paint unlocks at rank 2 and
            // the second at rank 4. Ids outside that academy range return false.
            for (int a = 1; a <= 5; a++) {
                if (paint == PaintFor(a, 0) && Rank(p, a) >= 2) return true;
                if (paint == PaintFor(a, 1) && Rank(p, a) >= 4) return true;
            }
            return false;
        }
        /// <summary>
        /// Inverts DecalFor, so decal 9 belongs to academy 3.
        /// </summary>
        public static bool DecalUnlocked(PlayerProfile p, int decal)
        { int a = decal - FirstDecal + 1; return a >= 1 && a <= 5 && Rank(p, a) >= 3; }

        /// <summary>Añade a la lista los títulos ganados con las academias.</summary>
        public static void AddTitles(PlayerProfile p, List<string> l)
        {
            for (int a = 1; a <= 5; a++) {
                // The Contains checks keep titles from duplicating when the same list is filled
                // more than once.
                if (Rank(p, a) >= 1 && !l.Contains(TitleRank1[a])) l.Add(TitleRank1[a]);
                if (Rank(p, a) >= 5 && !l.Contains(TitleRank5[a])) l.Add(TitleRank5[a]);
            }
        }
        /// <summary>
        /// Ranks outside 1..5 give an empty string. The companion counts in the text follow
        /// RankSlots.
        /// </summary>
        public static string RankReward(int a, int rank) =>
          rank==1?L.T("título \"")+TitleRank1[a]+"\"" : rank==2?L.T("pintura ")+Paints.Names[PaintFor(a,0)]+L.T(" · 2ª compañera con IA")
          : rank==3?L.T("calcomanía ")+Decals.Names[DecalFor(a)] : rank==4?L.T("pintura ")+Paints.Names[PaintFor(a,1)]+L.T(" · 3ª compañera con IA")
          : rank==5?L.T("título \"")+TitleRank5[a]+L.T("\" · 4ª compañera con IA") : "";

        // ------------------------------------------------------------------
        // Encargos semanales
        // ------------------------------------------------------------------
        public static void CheckWeek(PlayerProfile p)
        {
            Ensure(p);
            int w = League.CurrentWeek(), g = Current(p);        // la academia es la de tu especialidad
            // Nothing changes only when both the week and the academy still match. Changing
            // academy mid-week resets progress and claims but keeps the week.
            if (p.guildWeek == w && p.guild == g) return;
            // Si cambiaste de especialidad a mitad de semana, el pergamino es el de tu nueva academia desde ya (el progreso vuelve a cero).
            if (p.guildWeek == w) { p.guild = g; for (int i = 0; i < 3; i++) p.guildProg[i] = 0; p.guildClaimed = 0; return; }
            // In a new week progress and claims start from zero, whatever was left unfinished.
            p.guildWeek = w; p.guild = g;
            for (int i = 0; i < 3; i++) p.guildProg[i] = 0;
            p.guildClaimed = 0;
        }

        /// <summary>XP de comandante que da cada encargo: un tercio de lo que cuesta subir el nivel actual.</summary>
        public static int TaskXp(PlayerProfile p) => Mathf.RoundToInt(Commander.XpToNext(Commander.Level(p)) / 3f);

        /// <summary>Punto de enganche para el resto del juego: cuenta <paramref name="amount"/> acciones del tipo
        /// <paramref name="t"/> hacia los encargos de la semana y, si con eso se cumple un encargo, lo cobra.</summary>
        public static void Track(GameManager gm, Task t, int amount = 1)
        {
            if (gm == null || gm.Profile == null || amount <= 0) return;
            PlayerProfile p = gm.Profile;
            int g = Current(p);
            // Without an academy nothing is counted, and the week is not checked.
            if (g == 0) return;
            // The week is checked before progress is read, so last week's counts never complete
            // this week's tasks.
            CheckWeek(p);
            TaskDef[] list = Tasks[g];
            for (int i = 0; i < list.Length; i++) {
                // Bit i of guildClaimed marks task i as paid, so a finished task is never paid
                // twice.
                if (list[i].task != t || (p.guildClaimed & (1 << i)) != 0) continue;
                // Progress is capped at the goal. For example, goal 6, progress 5 and amount 3
                // give 6.
                p.guildProg[i] = Mathf.Min(list[i].goal, p.guildProg[i] + amount);
                if (p.guildProg[i] >= list[i].goal) Complete(gm, g, i);
            }
        }

        static void Complete(GameManager gm, int a, int i)
        {
            PlayerProfile p = gm.Profile;
            // The rank, the XP and the slot count are read before reputation or XP change, so the
            // message can compare before and after.
            int before = Rank(p, a);
            int xp = TaskXp(p), oldSlots = CompanionSlots(p);
            // The bit is set first so the 0x7 check below sees this task as done.
            p.guildClaimed |= 1 << i;
            p.guildRep[a] += TaskRep;
            string msg = Names[a] + L.T(": encargo cumplido (") + Tasks[a][i].text + "). +" + xp
              + L.T(" XP de comandante, +" )+ TaskRep + L.T(" reputación.");
            // With all three claimed, the third task pays 50 + 50 = 100 reputation. The prize item
            // uses the active beast's level, or 10 when there is none.
            if (p.guildClaimed == 0x7) {   // los tres
                p.guildRep[a] += AllDoneRep;
                BeastData active = p.ActiveBeast;
                ForgedWeapon item = Forge.RandomItem(active != null ? active.level : 10, Rarity.Epica);
                p.forged.Add(item);
                msg += L.T(" ¡Semana completa! Premio: ") + item.name + (SeasonPass.On ? L.T(" y 1 cápsula") : "") + ".";
                if (SeasonPass.On) p.capsules++;
            }
            // XP is granted only after TaskXp was computed at the old commander level.
            Commander.AddXp(gm, xp);
            int after = Rank(p, a);
            if (after > before) {
                msg += L.T(" ¡RANGO ") + after + "!";
                // Lists every rank crossed, in case reputation skips more than one.
                for (int rk = before + 1; rk <= after; rk++) msg += L.T(" Desbloqueas: ") + RankReward(a, rk) + ".";
            }
            if (CompanionSlots(p) > oldSlots) msg += L.T(" Ya puedes llevar ") + CompanionSlots(p) + L.T(" compañeras con IA.");
            gm.Say(msg, 9f, true);
            Sfx.Play2D(after > before ? Sfx.LevelUp : Sfx.Mission, 1f);
            // Saves after every completion, so claim bits and rewards persist together.
            gm.Save();
        }
    }
}
