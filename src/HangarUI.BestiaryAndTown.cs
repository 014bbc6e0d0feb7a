/*
 * Draws several IMGUI pages of the hangar: the bestiary with its legendaries, the egg incubator
 * and breeding picker, the town page with its sub-pages, guild career progress, fast travel
 * between camps and the night hunter's shop. Each draw method reads the GameManager's profile on
 * every GUI pass and only lays out controls. Button actions are wrapped in closures passed to Do
 * rather than run inline. State that persists between passes lives in the fields breedA and
 * breedB, which hold the chosen parents' uids, and townSub, which picks the page from the list
 * TownSubs builds in DrawTown.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    public partial class HangarUI : MonoBehaviour
    {
        // ---------------- Bestiario ----------------

        private void DrawBestiary(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            // done counts milestones reached across all species and max is the total possible; the
            // two feed both the header text and the progress bar below.
            int done = Bestiary.TotalLevels(p);
            int max = Bestiary.MaxLevels;
            GUILayout.Label(L.T("<b>BESTIARIO</b>  ") + UIKit.Col(done + "/" + max + L.T(" hitos"), UIKit.Cyan)
                + (p.bestiaryComplete ? UIKit.Col(L.T("   « Erudito de las bestias »"), MiniMap.GoalColor) : ""), UIKit.Title);
            // The bar fill is done divided by max, so 6 of 24 milestones fills a quarter.
            UIKit.Bar(GUILayoutUtility.GetRect(100f, 16f, GUILayout.ExpandWidth(true)), done / (float)max, UIKit.Cyan);
            // Per-level bonuses are fractions shown as rounded percentages, so a DamagePerLevel of
            // 0.05 prints as 5.
            GUILayout.Label(L.T("Cada especie tiene 4 hitos: verla, derrotar ") + Bestiary.KillGoal + L.T(", domar una y derrotar sus 3 rasgos (Ágil, Blindada, Pesada). ")
                + L.T("Cada hito da una recompensa y, para siempre, +") + Mathf.RoundToInt(Bestiary.DamagePerLevel * 100f) + L.T("% de daño contra esa especie y +")
                + Mathf.RoundToInt(Bestiary.TamePerLevel * 100f) + L.T("% de probabilidad de domarla. Completarlo todo da un Núcleo Antiguo."), UIKit.Small);

            // Las legendarias: una de cada una por partida.
            if (Content.On(Content.Feature.Legendarias))
            {
                GUILayout.BeginVertical(UIKit.Panel);
                GUILayout.Label(L.T("<b>LEGENDARIAS</b>  ") + UIKit.Col(L.T("Una de cada una por partida. Aparecen solo en ciertas condiciones (con tu bestia Nv 8+). Domarlas es la mitad de fácil."), UIKit.Muted), UIKit.Label);
                foreach (LegendaryDef ld in LegendarySystem.All)
                {
                    // A legendary counts as known if it is tamed or seen, and tamed takes
                    // precedence for the status colour and text.
                    bool tamed = LegendarySystem.Tamed(p, ld.id), seen = LegendarySystem.Seen(p, ld.id);
                    string status = tamed ? UIKit.Col(L.T("DOMADA"), new Color(0.5f, 1f, 0.5f)) : (seen ? UIKit.Col(L.T("avistada"), MiniMap.GoalColor) : UIKit.Col(L.T("sin avistar"), UIKit.Muted));
                    // The legendary's own name stays hidden as ??? until it is known, but the
                    // species it belongs to and the hint are always printed.
                    GUILayout.Label("· <b>" + ((seen || tamed) ? ld.name : "???") + "</b> (" + Catalog.GetSpecies(ld.species).name + ")  " + status + UIKit.Col(L.T("   Pista: ") + ld.hint, UIKit.Muted), UIKit.Small);
                }
                GUILayout.EndVertical();
            }

            foreach (SpeciesDef s in Catalog.Species)
            {
                // The entry can be null for a species with no record, so every later read of e is
                // guarded by a null check or by seen.
                BestiaryEntry e = Bestiary.Get(p, s.id, false);
                bool seen = e != null && e.seen;
                // Level is called even when e is null; its result sets how many stars are filled
                // and the size of the bonus line.
                int lv = Bestiary.Level(e);
                GUILayout.BeginHorizontal(UIKit.Panel);
                Rect ir = GUILayoutUtility.GetRect(150f, 100f, GUILayout.Width(150f), GUILayout.Height(100f));
                // Unseen species get a dark box with a question mark instead of the portrait, so
                // the art stays hidden until first sighting.
                if (seen) UIKit.Image(ir, ArtLibrary.Portrait(s.id), 1.5f, true);
                else { UIKit.Fill(ir, new Color(0f, 0f, 0f, 0.6f)); GUI.Label(ir, "<b>?</b>", new GUIStyle(UIKit.Title) { alignment = TextAnchor.MiddleCenter }); }
                GUILayout.Space(12f);
                GUILayout.BeginVertical();
                // Habitat text is chosen in priority order: flyer, then swimmer, then night-only,
                // then a wild-only biome whose index fits inside BiomeNames, and otherwise the
                // meadow/shop default. A flyer that is also night-only therefore shows only the
                // peaks text.
                string habitat = s.flyer ? L.T("Cumbres más altas de cualquier bioma, Nv ") + s.minLevel + "+"
                    : (s.swimmer ? L.T("Lagos (flota en el agua), Nv ") + s.minLevel + "+"
                    : (s.nightOnly ? L.T("Solo de noche, en cualquier bioma, Nv ") + s.minLevel + "+"
                    : (s.wildOnly && s.biome >= 0 && s.biome < WorldGenerator.BiomeNames.Length ? WorldGenerator.BiomeNames[s.biome] + L.T(", Nv ") + s.minLevel + "+" : L.T("Pradera y alrededores (también en la Tienda)"))));
                // One square per milestone, filled while t is below the level, so level 2 of 4
                // gives ■■□□.
                string stars = ""; for (int t = 0; t < Bestiary.Milestones; t++) stars += t < lv ? "■" : "□";
                // The green bonus scales linearly with level: level 3 with a DamagePerLevel of
                // 0.05 shows +15% damage.
                GUILayout.Label("<b>" + (seen ? s.name : "???") + "</b>  " + UIKit.Col(seen ? s.animal : L.T("sin avistar"), UIKit.Muted) + "   " + UIKit.Col(stars, UIKit.Cyan)
                    + (lv > 0 ? UIKit.Col("   +" + Mathf.RoundToInt(lv * Bestiary.DamagePerLevel * 100f) + L.T("% daño · +") + Mathf.RoundToInt(lv * Bestiary.TamePerLevel * 100f) + L.T("% doma"), new Color(0.5f, 1f, 0.5f)) : ""), UIKit.Big);
                // Kill and tame counts are read only when seen is true, which implies e is not
                // null.
                GUILayout.Label(UIKit.Col(L.T("Hábitat: ") + habitat, UIKit.Muted) + (seen ? UIKit.Col(L.T("   ·   Derrotadas ") + e.kills + L.T("  ·  Domadas ") + e.tames, UIKit.Muted) : ""), UIKit.Small);
                // Dónde se caza esta especie (zonas con lista real).
                if (HuntZones.Instance != null)
                {
                    List<string> where = new List<string>();
                    // Collects every hunt zone whose species list contains this species, with its
                    // level range.
                    foreach (HuntZones.Zone z in HuntZones.Instance.Zones) if (HuntZones.SpeciesIn(z).Contains(s)) where.Add(z.name + L.T(" (Nv ") + z.min + "-" + z.max + ")");
                    // More than four zones are shortened to the first four plus a count, so six
                    // zones print four names and "y 2 más".
                    if (where.Count > 0) GUILayout.Label(UIKit.Col(L.T("Zonas de caza: ") + (where.Count > 4 ? string.Join(", ", where.GetRange(0, 4)) + L.T(" y ") + (where.Count - 4) + L.T(" más") : string.Join(", ", where)), new Color(0.6f, 0.9f, 0.6f)), UIKit.Small);
                }
                string tr = "";
                // The array order matches the bits of traitMask: bit 0 is Agil, bit 1 Blindada and
                // bit 2 Pesada, so a mask of 5 marks Agil and Pesada as defeated.
                EnemyTrait[] order = { EnemyTrait.Agil, EnemyTrait.Blindada, EnemyTrait.Pesada };
                for (int i = 0; i < 3; i++)
                {
                    bool got = e != null && (e.traitMask & (1 << i)) != 0;
                    tr += UIKit.Col((got ? "● " : "○ ") + Catalog.TraitName(order[i]), got ? Catalog.TraitColor(order[i]) : UIKit.Muted) + "   ";
                }
                GUILayout.Label(L.T("Rasgos derrotados: ") + tr, UIKit.Small);
                string hitos = "";
                for (int t = 0; t < Bestiary.Milestones; t++)
                {
                    // Each milestone's reached flag colours its entry, and RewardText gives the
                    // reward for that milestone and species.
                    bool r = Bestiary.Reached(e, t);
                    hitos += UIKit.Col((r ? "● " : "○ ") + Bestiary.MilestoneNames[t] + " (" + Bestiary.RewardText(t, s) + ")", r ? new Color(0.5f, 1f, 0.5f) : UIKit.Muted) + "   ";
                }
                GUILayout.Label(hitos, UIKit.Small);
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
            }
        }

        // ---------------- Expediciones ----------------

        /// <summary>Cuántas expediciones/huevos hay listos. Se muestra en el pueblo para no olvidarlos.</summary>
        private static int ExpeditionsReady(PlayerProfile p)
        {
            int n = 0;
            // Finished expeditions and hatchable eggs are summed into one count, and a null list
            // simply adds nothing.
            if (p.expeditions != null) foreach (var e in p.expeditions) if (Expeditions.IsDone(e)) n++;
            if (p.eggs != null) foreach (var e in p.eggs) if (Breeding.Ready(e)) n++;
            return n;
        }


        private void DrawBreeding(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            GUILayout.Space(14f);
            GUILayout.Label(L.T("<b>INCUBADORA</b>  ") + UIKit.Col(p.eggs.Count + "/" + Breeding.Slots + L.T(" huevos"), UIKit.Cyan), UIKit.Title);
            GUILayout.Label(L.T("Junta dos bestias de nivel ") + Breeding.MinLevel + L.T("+ (pueden ser de distinta especie). Ponen un huevo que eclosiona en ")
                + Mathf.RoundToInt((float)Breeding.HatchTime.TotalMinutes) + L.T(" min reales. La cría nace en nivel 1 con la especie y el rasgo de uno de sus padres, y un potencial ")
                + L.T("cercano al promedio de ambos (a veces mejor). Los padres no se pierden, pero descansan ")
                + Mathf.RoundToInt(Breeding.CooldownHours) + " h. " + L.T("Cuesta ") + Breeding.Credits + L.T(" cr + ") + Breeding.Fragments + L.T(" fragmentos."), UIKit.Small);

            // Iterates over a copy of the egg list so the loop stays valid if the list changes
            // while this pass runs.
            foreach (EggState e in new List<EggState>(p.eggs))
            {
                GUILayout.BeginHorizontal(UIKit.Panel);
                GUILayout.BeginVertical();
                // The shown potential range comes from the two parents' stored potentials, not
                // from a rolled result.
                Breeding.PotentialRange(e.potA, e.potB, out float lo, out float hi);
                GUILayout.Label(L.T("<b>Huevo</b>  ") + UIKit.Col(e.parentNames, UIKit.Muted)
                    + UIKit.Col(L.T("   especie: ") + Catalog.GetSpecies(e.speciesA).name + (e.speciesA != e.speciesB ? L.T(" o ") + Catalog.GetSpecies(e.speciesB).name : "") + L.T(" · potencial ") + Mathf.RoundToInt(lo * 100f) + L.T("% a ") + Mathf.RoundToInt(hi * 100f) + "%", UIKit.Muted), UIKit.Label);
                UIKit.Bar(GUILayoutUtility.GetRect(100f, 18f, GUILayout.ExpandWidth(true)), Breeding.Progress(e), new Color(0.95f, 0.85f, 0.5f), Breeding.RemainingText(e));
                GUILayout.EndVertical();
                bool ready = Breeding.Ready(e);
                // The hatch button is disabled until the egg is ready, and GUI.enabled is set back
                // to true so later controls are not greyed out.
                GUI.enabled = ready;
                // Copies the loop variable so the closure keeps hold of this egg.
                EggState captured = e;
                if (GUILayout.Button(ready ? L.T("<b>Eclosionar</b>") : L.T("Incubando…"), UIKit.Button, GUILayout.Width(180f), GUILayout.Height(44f))) Do(() => gm.HatchEgg(captured));
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }

            // When every slot holds an egg, the parent picker and breed button are skipped
            // entirely.
            if (p.eggs.Count >= Breeding.Slots) return;
            List<BeastData> eligible = new List<BeastData>();
            // Only beasts that pass CanBreed are offered, and the reason for a refusal is ignored
            // here.
            foreach (BeastData b in p.beasts) if (Breeding.CanBreed(p, b, out _)) eligible.Add(b);
            if (eligible.Count < 2) { GUILayout.Label(UIKit.Col(L.T("Necesitas 2 bestias de nivel ") + Breeding.MinLevel + L.T("+ que no estén descansando ni de expedición."), MiniMap.GoalColor), UIKit.Small); return; }
            BeastData pa = null, pb = null;
            // Maps the remembered uids back onto eligible beasts, and any uid that is no longer
            // eligible leaves its slot null.
            foreach (BeastData b in eligible) { if (b.uid == breedA) pa = b; if (b.uid == breedB) pb = b; }
            // With no valid first parent, the first eligible beast is chosen and its uid stored so
            // the choice holds on the next pass.
            if (pa == null) { pa = eligible[0]; breedA = pa.uid; }
            // The second parent is reset when missing or equal to the first. It becomes the first
            // eligible beast that is not parent one, so with at least two eligible beasts the pair
            // is always distinct.
            if (pb == null || pb == pa) { pb = (eligible[0] == pa) ? eligible[1] : eligible[0]; breedB = pb.uid; }
            for (int row = 0; row < 2; row++)
            {
                GUILayout.Label(row == 0 ? L.T("Padre / madre 1:") : L.T("Padre / madre 2:"), UIKit.Label);
                GUILayout.BeginHorizontal();
                int n = 0;
                foreach (BeastData b in eligible)
                {
                    // Starts a new row after every fourth button, so the 5th and 9th buttons begin
                    // new lines.
                    if (n > 0 && n % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                    n++;
                    BeastData other = (row == 0) ? pb : pa;
                    // The beast already picked in the other row is disabled, so the same beast
                    // cannot fill both parent slots.
                    GUI.enabled = (b != other);
                    // Names longer than 16 characters are cut to 15 plus an ellipsis to fit the
                    // fixed button width.
                    string tag = b.DisplayName; if (tag.Length > 16) tag = tag.Substring(0, 15) + "…";
                    // uid and row are copied into locals so each button's closure writes the right
                    // field with the right beast.
                    string uid = b.uid;
                    int r = row;
                    // Potential is shown as a signed percentage, so 0.12 reads "+12%" and -0.05
                    // reads "-5%". The currently chosen beast uses the active tab style.
                    if (GUILayout.Button(tag + " " + (b.potential >= 0 ? "+" : "") + Mathf.RoundToInt(b.potential * 100f) + "%", (b == ((row == 0) ? pa : pb)) ? UIKit.TabOn : UIKit.Tab, GUILayout.Width(250f), GUILayout.Height(34f)))
                        Do(() =>
                        {
                            if (r == 0) breedA = uid; else breedB = uid;
                        });
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
            }
            // Previsión.
            Breeding.PotentialRange(pa.potential, pb.potential, out float flo, out float fhi);
            // The forecast colour follows the top of the range, fhi.
            GUILayout.Label(L.T("Resultado posible: ") + UIKit.Col(Catalog.GetSpecies(pa.speciesId).name + (pa.speciesId != pb.speciesId ? L.T(" o ") + Catalog.GetSpecies(pb.speciesId).name : ""), UIKit.Cyan) + L.T(" · potencial ") + UIKit.Col(Mathf.RoundToInt(flo * 100f) + L.T("% a ") + Mathf.RoundToInt(fhi * 100f) + "%", BeastData.PotentialColor(fhi)) + UIKit.Col(L.T("  (10% de mutación: +5% extra)"), UIKit.Muted), UIKit.Label);
            // Breeding needs both enough credits and enough fragments, and either shortfall
            // disables the button.
            GUI.enabled = (p.credits >= Breeding.Credits && p.fragments >= Breeding.Fragments);
            // Copies the chosen pair so the closure breeds the beasts shown on this pass.
            BeastData fa = pa, fb = pb;
            if (GUILayout.Button(L.T("<b>Criar</b>  (") + Breeding.Credits + L.T(" cr + ") + Breeding.Fragments + L.T(" fragmentos)"), UIKit.Button, GUILayout.Height(48f))) Do(() => gm.Breed(fa, fb));
            GUI.enabled = true;
        }

        // ---------------- Pueblo: rincón de mejoras ----------------

        /// <summary>El rincón del pueblo: un botón por cada servicio que de verdad existe ya (lo que se desbloquea con el juego, no lo que habrá).</summary>
        private List<TownSub> TownSubs(GameManager gm)
        {
            // The list is rebuilt on every call in a fixed order, so a page's position depends on
            // which features are on, and townSub indexes into it.
            List<TownSub> subs = new List<TownSub>();
            PlayerProfile p = gm.Profile;
            if (Content.On(Content.Feature.Pueblo)) subs.Add(new TownSub { name = L.T("Mejoras del pueblo"), draw = () => DrawTownUpgrades(gm) });
            // The expedition tab's name carries the ready count, for example "(2!)", so waiting
            // results are noticed from the tab bar.
            if (Content.On(Content.Feature.Expediciones)) { int er = ExpeditionsReady(p); subs.Add(new TownSub { name = L.T("Expediciones") + (er > 0 ? " (" + er + "!)" : ""), draw = () => DrawExpeditions(gm) }); }
            if (Content.On(Content.Feature.Cria)) subs.Add(new TownSub { name = L.T("Cría"), draw = () => DrawBreeding(gm) });
            if (Content.On(Content.Feature.Campamentos)) subs.Add(new TownSub { name = L.T("Viaje rápido"), draw = () => DrawFastTravel(gm) });
            bool dron = Content.On(Content.Feature.Dron), gad = Content.On(Content.Feature.Gadgets);
            // Drone and gadgets share one page, and its name and contents depend on which of the
            // two features is enabled.
            if (dron || gad) subs.Add(new TownSub { name = dron && gad ? L.T("Dron y gadgets") : (dron ? L.T("Dron") : L.T("Gadgets")), draw = () => { if (dron) DrawDrone(gm); if (gad) DrawGadgets(gm); } });
            // El Cazador Nocturno tiene su propia página.
            if (NightHunt.Enabled) subs.Add(new TownSub { name = L.T("Cazador nocturno"), draw = () => DrawNightShop(gm) });
            return subs;
        }

        /// <summary>El pueblo, paginado (Mejoras / Expediciones / Cría / Viaje rápido / Dron y gadgets / Cazador Nocturno).</summary>
        private void DrawTown(GameManager gm)
        {
            // Town.Ensure runs on the profile before the pages are built and drawn.
            Town.Ensure(gm.Profile);
            List<TownSub> subs = TownSubs(gm);
            if (subs.Count == 0)
            {
                GUILayout.Label(UIKit.Col(L.T("El pueblo todavía no tiene nada que mejorar."), UIKit.Muted), UIKit.Label);
                return;
            }
            // townSub is clamped because the page list can shrink, so a stored index of 5 with
            // three pages draws the last one.
            subs[Mathf.Clamp(townSub, 0, subs.Count - 1)].draw();
        }

        /// <summary>Página "Carrera" del Gremio: tu rango actual, el progreso hacia el siguiente y los intentos del examen. Debajo, el bloque del gremio si está activo.</summary>
        private void DrawCareer(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            // rank is the index of the next rank, one above the current one, and it indexes
            // MeritsFor, Names, Group and Exams.
            int rank = Ranks.Rank(p) + 1;
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.BeginHorizontal();
            Rect icon = GUILayoutUtility.GetRect(70f, 44f, GUILayout.Width(70f), GUILayout.Height(44f));
            Ranks.DrawInsignia(new Rect(icon.x + 4f, icon.y + 6f, 60f, 34f), p);
            GUILayout.Space(10f);
            GUILayout.BeginVertical();
            GUILayout.Label("<b>" + UIKit.Col(Ranks.Name(p), Ranks.ColorOf(p)) + "</b>  " + UIKit.Col(Ranks.GroupNames[Ranks.GroupOf(p)] + L.T(" · Méritos: ") + p.merits, UIKit.Muted), UIKit.Big);
            // Progress is shown only while a next rank exists and is within MaxRank. Otherwise the
            // demo message appears in the demo, and the max-rank message appears in every other
            // case.
            if (rank < Ranks.Count && rank <= Ranks.MaxRank)
            {
                int need = Ranks.MeritsFor[rank];
                // A need of zero or less fills the bar. Otherwise merits over need sets the fill,
                // so 300 of 600 fills half, and the label switches to exam-ready once merits reach
                // need.
                UIKit.Bar(GUILayoutUtility.GetRect(400f, 26f, GUILayout.Height(26f)), need > 0 ? p.merits / (float)need : 1f, Ranks.GroupColors[Ranks.Group[rank]], p.merits >= need ? L.T("Listo para el examen de ") + Ranks.Names[rank] : p.merits + " / " + need + L.T(" Méritos para ") + Ranks.Names[rank]);
                Ranks.ExamDef ex = Ranks.Exams[rank];
                // Ranks without an exam entry show no exam line.
                if (ex != null) GUILayout.Label(L.T("Examen: <b>") + ex.name + "</b> " + UIKit.Col(L.T("(Nv ") + ex.Level + ")", UIKit.Muted) + L.T("   ·   intentos hoy: <b>") + Ranks.TriesLeft(p, rank) + "</b>" + UIKit.Col(L.T("   ·   Se presenta en el Campo de Pruebas, afuera de la puerta este."), UIKit.Muted), UIKit.Small);
            }
            else if (rank < Ranks.Count && Content.IsDemo)
                GUILayout.Label(UIKit.Col(L.T("En la demo llegas hasta ") + Ranks.Names[Ranks.DemoMaxRank] + L.T(". Los demás rangos vienen en la versión completa."), UIKit.Accent), UIKit.Small);
            else
                GUILayout.Label(UIKit.Col(L.T("Rango máximo. ¡Felicidades, comandante!"), UIKit.Accent), UIKit.Small);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Label(UIKit.Col(L.T("Los Méritos se ganan con misiones de historia, encargos, Alfas, jefes de mundo, mazmorras, defensas, duelos, logros y cacerías (completos 3 veces al día; después, la mitad)."), UIKit.Muted), UIKit.Small);
            GUILayout.EndVertical();
            GUILayout.Space(10f);
            if (Guilds.Enabled) DrawGuild(gm);
        }

        /// <summary>Página "Viaje rápido" del pueblo: solo los campamentos descubiertos, a coste fijo.</summary>
        private void DrawFastTravel(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            bool any = false;
            // any becomes true if at least one camp is discovered and only decides whether the
            // hint text appears.
            for (int i = 0; i < gm.World.camps.Count; i++) if (CampSystem.State(p, i).discovered) any = true;
            GUILayout.BeginHorizontal(UIKit.Panel);
            GUILayout.Label(L.T("<b>Viaje rápido</b> ") + UIKit.Col("(" + CampSystem.TravelCostFor(p) + L.T(" cr)"), UIKit.Muted), UIKit.Label, GUILayout.Width(200f));
            if (!any) GUILayout.Label(UIKit.Col(L.T("Descubre los campamentos de facción en cada bioma (salen como \"? Campamento\" en el mapa)."), UIKit.Muted), UIKit.Small);
            // Only discovered camps get a button, and the world camp index i is also the index
            // into CampNames.
            for (int i = 0; i < gm.World.camps.Count; i++)
                if (CampSystem.State(p, i).discovered)
                {
                    int c = i;
                    // Travel is blocked when credits are below the current cost or while in the
                    // arena.
                    GUI.enabled = p.credits >= CampSystem.TravelCostFor(p) && !gm.InArena;
                    if (GUILayout.Button(CampSystem.CampNames[i], UIKit.Button, GUILayout.Height(38f))) Do(() => CampSystem.Travel(gm, c));
                    GUI.enabled = true;
                }
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
        }

        /// <summary>Página propia del Cazador Nocturno: la esencia lunar, los Alfas derrotados y sus ofertas.</summary>
        private void DrawNightShop(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label(L.T("<b>CAZADOR NOCTURNO</b>  ") + UIKit.Col(L.T("Esencia lunar: ") + p.lunarEssence + L.T("   ·   Alfas derrotados: ") + p.nightAlphas, new Color(0.75f, 0.4f, 1f)), UIKit.Big);
            GUILayout.Label(UIKit.Col(L.T("De noche cada derribo da esencia (+2 si es Umbra, +1 si es élite). El Alfa Nocturno da 10 y una pieza Épica o Legendaria."), UIKit.Muted), UIKit.Small);
            GUILayout.BeginHorizontal();
            // OfferCost and OfferNames share the index i, one button per offer, and each button is
            // enabled only when enough lunar essence is held.
            for (int i = 0; i < NightHunt.OfferCost.Length; i++)
            {
                // Copies the index so each button's closure buys its own offer.
                int k = i;
                GUI.enabled = p.lunarEssence >= NightHunt.OfferCost[i];
                if (GUILayout.Button(NightHunt.OfferNames[i] + "\n" + NightHunt.OfferCost[i] + L.T(" esencias"), UIKit.Button, GUILayout.Height(52f))) Do(() => NightHunt.Buy(gm, k));
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(8f);
        }
    }
}
