using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static MecaBestias.Tests.PlayerSteps;

namespace MecaBestias.Tests
{
    /// <summary>
    /// Phase 6 behind the demo gate, first half: the ranch, villagers, the meadow's own species,
    /// duels by code, daily and weekly tasks, shiny beasts, world bosses, outfits and decals. Each
    /// test sets the phase itself and plays through the player, then the rules they rest on.
    /// </summary>
    public class Phase6Tests
    {
        // ---------------- the jobs ----------------

        [Fact]
        public void RanchBeastProducesWhileTheGameIsClosedAndAnotherIsLeftThere()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // A garra left on the ranch six hours before this session.
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 },
                    new BeastData { uid = "b2", speciesId = "garra", level = 8, onRanch = true },
                    new BeastData { uid = "b3", speciesId = "colmillo", level = 6 });
                saved.ranchTicks = PinnedUtc(saved).AddHours(-6).Ticks;
                Save(run, saved);
                run.Play(Join(ToTheRancher(), new[] { "click Recoger", "wait 2", "screen", "click Dejar aquí", "wait 2", "screen", "key E", "wait 2" }));

                List<string> open = run.Screen(0);
                Assert.Contains("[label] RANCHO  Ranchera Marga", open);
                // 9 scrap an hour, +50% for a meadow beast, for six hours.
                Assert.Contains("[label] Garra Solar Niv. 8   produce 9 chatarra/h (pradera: +50% chatarra)", open);
                Assert.Contains("[label] Para recoger: 81 chatarra · 0 fragmentos", open);
                Assert.Contains("[label] Colmillo Niv. 10   (es la que está desplegada)", open);
                List<string> collected = run.Screen(1);
                Assert.Contains("[label] Rancho: +81 chatarra, +0 fragmentos.", collected);
                Assert.Contains("[label] Para recoger: 0 chatarra · 0 fragmentos", collected);
                Assert.Contains("[label] Chatarra 81    Derribos 0", collected);
                List<string> left = run.Screen(2);
                Assert.Contains("[label] En el rancho (2/3)", left);
                Assert.Contains("[label] Colmillo se queda en el rancho.", left);
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal(81, p.scrap);
                Assert.Equal(new[] { false, true, true }, p.beasts.Select(b => b.onRanch));
            }
        }

        [Fact]
        public void VillagerStoryIsAcceptedAndTurnedInWithWhatItAsks()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // Amber from the desert's veins and beasts.
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 });
                saved.mats = new[] { 5, 0, 0 };
                Save(run, saved);
                run.Play(Join(ToVillager("Lía"), new[] { "click Aceptar", "wait 2", "screen", "click Entregar", "wait 2", "screen" }));

                Assert.Contains("[label] [E] Hablar con Lía", run.Screen(0));
                List<string> ask = run.Screen(1);
                Assert.Contains("[label] Lía  cocinera de la cantina", ask);
                Assert.Contains("[label] Historia 1 de 3", ask);
                Assert.Contains(ask, l => l.StartsWith("[label] Los pilotos comen como bestias") && l.Contains("Especias de ámbar"));
                Assert.Contains("[label] Recompensa: 200 cr · 0–1 fragmentos", ask);
                List<string> ready = run.Screen(2);
                Assert.Contains("[label] Especias de ámbar / ¡Huele a gloria! El secreto es no decirle a nadie.", ready);
                Assert.Contains("[button] Entregar", ready);
                List<string> paid = run.Screen(3);
                Assert.Contains("[label] Historia 2 de 3", paid);
                Assert.Contains(paid, l => l.StartsWith("[label] Postre helado / "));
                Assert.Contains(paid, l => l.StartsWith("[label] Especias de ámbar entregada: +200 cr"));
                Assert.Equal(Hud(ask, "Créditos") + 200, Hud(paid, "Créditos"));
                Assert.Contains("[label] Ámbar 2   Magma 0   Hielo 0", paid);
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal(new[] { 2, 0, 0 }, p.mats);
                VillagerState lia = p.villagers.Single(v => v.index == 3);
                Assert.Equal(1, lia.step);
                Assert.False(lia.accepted);
            }
        }

        [Fact]
        public void MeadowsOwnSpeciesIsHuntedInTheMeadowHills()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                Save(run, Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 6 }));
                IEnumerable<string> Script()
                {
                    foreach (string c in Continue(300, 30)) yield return c;
                    foreach (string c in ToTheHangar(GameManager.Instance, "Registro")) yield return c;
                    yield return "screen";
                }
                run.Play(Script());

                // The astado, not seen yet, in the bestiary: the meadow's own deer lives in the
                // meadow's hunt zone of its level.
                List<string> seen = run.Screen();
                int at = seen.IndexOf("[label] Hábitat: Pradera Central, Nv 5+");
                Assert.True(at > 0);
                Assert.Equal("[label] ???  sin avistar   □□□□", seen[at - 1]);
                Assert.Equal("[label] Zonas de caza: Colinas Oxidadas (Nv 5-7)", seen[at + 1]);
            }
        }

        [Fact]
        public void DuelCodeIsCopiedAndAFriendsCodeIsFoughtAndWon()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // A strong beast, so that the duel is short.
                Save(run, Armed("coloso", 20));
                BeastController foe = null;
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueToTheHangar("Arena y liga")) yield return c;
                    GameManager gm = GameManager.Instance;
                    yield return "click Copiar el código de mi bestia";
                    yield return "wait 5";
                    yield return "screen";
                    // A friend's code (what «Copiar el código de mi bestia» gives in their game)
                    // is on the clipboard, sent over a chat.
                    GUIUtility.systemCopyBuffer = Friend;
                    yield return "click Pegar el código de un amigo";
                    // Two notices show at a time: this one waits for the copy's to go.
                    foreach (string c in Until(() => Toasting(gm, "Código listo"), 600)) yield return c;
                    yield return "screen";
                    yield return "click Pelear: ";
                    foreach (string c in Until(() => Toasting(gm, "¡Duelo!"), 300)) yield return c;
                    yield return "screen";
                    foe = gm.Spawner.All().FirstOrDefault(b => b.name.StartsWith("Duelo_"));
                    if (foe == null) yield break;
                    yield return "key C";
                    yield return "wait 10";
                    yield return "key F";
                    yield return "wait 10";
                    yield return "hold W";
                    foreach (string c in LeaveTownToward(gm, foe.transform.position)) yield return c;
                    yield return "release W";
                    foreach (string c in Fight(gm, foe)) yield return c;
                    foreach (string c in Until(() => Toasting(gm, "¡Ganaste el duelo"), 300)) yield return c;
                    yield return "screen";
                }
                run.Play(Script());

                List<string> copied = run.Screen(0);
                string mine = copied.Single(l => l.StartsWith("[label] Tu último código: ")).Substring("[label] Tu último código: ".Length);
                Assert.Matches("^MB-([0-9A-HJ-NP-Z]{4}-){5}[0-9A-HJ-NP-Z]{4}$", mine);
                Assert.Contains("[label] Código copiado: " + mine, copied);
                List<string> pasted = run.Screen(1);
                Assert.Contains("[label] Código listo: Colmillo de duelo Nv 3. Pulsa «Pelear el duelo».", pasted);
                Assert.Contains("[button] Pelear: Colmillo de duelo Nv 3", pasted);
                Assert.Contains(run.Screen(2), l => l.StartsWith("[label] ¡Duelo! Colmillo de duelo Nv 3 te espera en el campo de duelo, al norte del pueblo"));
                Assert.NotNull(foe);
                Assert.False(foe.IsAlive);
                Assert.Contains(run.Screen(3), l => l.StartsWith("[label] ¡Ganaste el duelo contra Colmillo de duelo! Duelos ganados: 1."));
                Assert.Equal(1, PlayerSteps.Saved(run).duelWins);
            }
        }

        [Fact]
        public void KillCompletesADailyAndAWeeklyTaskWhichPayOnTheSpot()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // Today's tasks and this week's, one kill short of the first of each.
                PlayerProfile saved = Armed("coloso", 12);
                saved.kills = 200;
                saved.daily = Tasks(saved, new[] { 0, 3, 1 }, new[] { 15, 2, 1 }, new[] { 0, 3 }, new[] { 150, 12 });
                saved.daily.dBase[0] -= 14;
                saved.daily.wBase[0] -= 149;
                Save(run, saved);
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueToTheHangar("Misiones diarias")) yield return c;
                    GameManager gm = GameManager.Instance;
                    yield return "screen";
                    yield return "key E";
                    foreach (string c in CallAndBoard(10, 10)) yield return c;
                    foreach (string c in KillOne(gm, NearestWild(gm))) yield return c;
                    foreach (string c in Until(() => Toasting(gm, "¡Misión diaria cumplida!"), 300)) yield return c;
                    yield return "screen";
                    foreach (string c in Until(() => Toasting(gm, "¡Misión SEMANAL cumplida!"), 600)) yield return c;
                    yield return "screen";
                }
                run.Play(Script());

                List<string> tab = run.Screen(0);
                Assert.Contains("[label] Derriba 15 bestias salvajes / Premio: 312 cr + 19 chatarra", tab);
                Assert.Contains("[label] 14 / 15", tab);
                Assert.Contains("[label] Derriba 150 bestias salvajes / Premio: 1760 cr + 2 fragmentos", tab);
                Assert.Contains("[label] 149 / 150", tab);
                Assert.Contains("[label] ¡Misión diaria cumplida! Derriba 15 bestias salvajes → +312 cr, +19 chatarra", run.Screen(1));
                Assert.Contains("[label] ¡Misión SEMANAL cumplida! Derriba 150 bestias salvajes → +1760 cr, +2 fragmentos", run.Screen(2));
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal(new[] { true, false, false }, p.daily.dDone);
                Assert.Equal(new[] { true, false }, p.daily.wDone);
                Assert.Equal(1, p.daily.dailyDone);
                Assert.Equal(1, p.daily.weeklyDone);
                Assert.Equal(0, p.daily.streak);
            }
        }

        [Fact]
        public void ShinyBeastIsAnnouncedWhenNearAndIsTamed()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // A tamer commander, patient (the T is held 30% less long).
                PlayerProfile saved = Armed("coloso", 20);
                saved.spec = (int)Commander.Spec.Domador;
                saved.cmdNodes.Add(new TalentRank { id = "do_paciencia", rank = 3 });
                Save(run, saved);
                BeastController shiny = null;
                int seenFar = -1;
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueAndBoard()) yield return c;
                    GameManager gm = GameManager.Instance;
                    // Out by the east gate, to the strip outside the wall that wild beasts keep
                    // off (the town's safe zone reaches 65 m from its centre).
                    yield return "hold W";
                    foreach (string c in DriveTo(gm, () => new Vector3(25f, 0f, 4f), 3f)) yield return c;
                    foreach (string c in DriveTo(gm, () => Ring(90f), 3f)) yield return c;
                    yield return "release W";
                    // One wild beast in 150 comes out shiny: the test brings that one, outside
                    // the west gate, 146 m away (the notice comes within 140 m).
                    Vector3 at = new Vector3(-88f, 0f, 0f);
                    at.y = gm.GroundHeight(at) + 0.5f;
                    BeastData d = WildSpawner.MakeWildData(8, "garra");
                    d.shiny = true;
                    shiny = gm.Spawner.SpawnData(at, d, false);
                    yield return "wait 60";
                    seenFar = gm.Profile.shinySeen;
                    // Round the wall by the north to the west gate: the notice comes on the way.
                    bool shown = false;
                    yield return "hold W";
                    foreach (float deg in new[] { 60f, 30f, 0f, -30f, -60f, -90f })
                    {
                        foreach (string c in DriveTo(gm, () => Ring(deg), 4f)) yield return c;
                        if (!shown && Toasting(gm, "VARIOCOLOR")) { shown = true; yield return "screen"; }
                    }
                    yield return "release W";
                    // The roll (three in four here) is the taming's own rule: the game's switch
                    // for its video tour takes it out.
                    GameManager.ForceTameSuccess = true;
                    foreach (string c in Tame(gm, shiny)) yield return c;
                    yield return "screen";
                }
                run.Play(Script());

                Assert.Equal(0, seenFar);
                Assert.Contains("[label] ¡Una bestia VARIOCOLOR cerca! Garra Solar Nv 8 (punto dorado en el minimapa). Dómala antes de que se vaya.", run.Screen(0));
                Assert.Contains("[label] ¡Domé a Garra Solar Nv 8! Ya está en el hangar (2/8).", run.Screen(1));
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal(1, p.shinySeen);
                Assert.Equal(1, p.shinyTamed);
                Assert.True(p.beasts[1].shiny);
                Assert.Contains("vario", p.achievements);
            }
        }

        [Fact]
        public void WorldBossComesOnTheHourAndFallsWithItsRewards()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                PlayerProfile saved = Armed("coloso", 12);
                // One minute past an hour of the Rey Chatarra.
                Pin(saved, Hour(1, 0));
                Save(run, saved);
                BeastController boss = null;
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueAndBoard()) yield return c;
                    GameManager gm = GameManager.Instance;
                    foreach (string c in Until(() => WorldBossSystem.Instance.Boss != null, 120)) yield return c;
                    yield return "wait 2";
                    yield return "screen";
                    boss = WorldBossSystem.Instance.Boss;
                    if (boss == null) yield break;
                    yield return "key M";
                    yield return "screen";
                    yield return "key M";
                    // The test fells it with a blow of the pilot's beast: a real fight with a
                    // titan takes many minutes.
                    boss.TakeDamage(boss.stats.maxHp * 10f, boss.transform.position, gm.Deployed);
                    yield return "wait 2";
                    yield return "screen";
                }
                run.Play(Script());

                Assert.Contains("[label] ¡JEFE DE MUNDO! Rey Chatarra, el devorador de pueblos, apareció en Pradera Central. Marca morada en el mapa. Quedan 15 min.", run.Screen(0));
                Assert.Contains("[label] Rey Chatarra está fuera (14 min) (sale cada hora en punto, 15 min)", run.Screen(1));
                Assert.NotNull(boss);
                Assert.False(boss.IsAlive);
                Assert.Contains(run.Screen(2), l => l.StartsWith("[label] ¡Derroté a Rey Chatarra! +") && l.Contains(" cr, +3 fragmentos, +1 Núcleo Antiguo"));
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal(1, p.worldBosses);
                Assert.True(p.ancientCores >= 1);
                Assert.Contains("jefemundo", p.cdKey);
            }
        }

        [Fact]
        public void OutfitHelmetAndDecalAreBoughtAndWornInTheHangar()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 6 });
                saved.credits = 2000;
                Save(run, saved);
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueToTheHangar("Garaje y party")) yield return c;
                    yield return "screen";
                    yield return "click Comprar traje";
                    yield return "click Comprar casco";
                    yield return "click Comprar Franjas";
                    yield return "wait 2";
                    yield return "screen";
                }
                run.Play(Script());

                List<string> before = run.Screen(0);
                Assert.Contains("[button] Traje: Azul marino  ►", before);
                Assert.Contains("[button] Comprar traje Rojo carreras (500 cr)", before);
                Assert.Contains("[button] Casco: Visor cian  ►", before);
                Assert.Contains("[button] Comprar casco Visor dorado (600 cr)", before);
                Assert.Contains("[button] Calcomanía: Sin calcomanía ►", before);
                Assert.Contains("[button] Comprar Franjas (400 cr)", before);
                List<string> after = run.Screen(1);
                Assert.Contains("[button] Traje: Rojo carreras  ►", after);
                Assert.Contains("[button] Comprar traje Verde explorador (500 cr)", after);
                Assert.Contains("[button] Casco: Visor dorado  ►", after);
                Assert.Contains("[button] Comprar casco Visor rojo (600 cr)", after);
                Assert.Contains("[button] Calcomanía: Franjas ►", after);
                Assert.Contains("[button] Comprar Rayo (600 cr)", after);
                Assert.Contains("[label] Traje: Rojo carreras.", after);
                Assert.Contains("[label] Casco: Visor dorado.", after);
                Assert.Equal(Money(before) - 1500, Money(after));
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal(1, p.pilotSuit);
                Assert.Equal(1 << 1, p.suitsOwned);
                Assert.Equal(1, p.pilotHelmet);
                Assert.Equal(1 << 1, p.helmetsOwned);
                Assert.Equal(1, p.beasts[0].decal);
                Assert.Equal(1 << 1, p.decalsOwned);
            }
        }

        // ---------------- the rules they rest on ----------------

        [Fact]
        public void RanchHoldsTwelveHoursAtMostAndPaysTheBiomesMaterial()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // A desert aguijon on the ranch since three days before this session.
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 },
                    new BeastData { uid = "b2", speciesId = "aguijon", level = 12, onRanch = true });
                saved.ranchTicks = PinnedUtc(saved).AddDays(-3).Ticks;
                Save(run, saved);
                run.Play(Join(ToTheRancher(), new[] { "click Recoger", "wait 2", "screen" }));

                // 10.5 scrap, 0.1 fragments and 0.42 amber an hour, for twelve hours.
                Assert.Contains("[label] Para recoger: 126 chatarra · 1 fragmentos · 5 Ámbar", run.Screen(0));
                Assert.Contains("[label] Rancho: +126 chatarra, +1 fragmentos, +5 materiales.", run.Screen(1));
                Assert.Contains("[label] Ámbar 5   Magma 0   Hielo 0", run.Screen(1));
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal(126, p.scrap);
                Assert.Equal(new[] { 5, 0, 0 }, p.mats);
            }
        }

        [Fact]
        public void RanchTakesNeitherTheActiveBeastNorMoreThanItsPlaces()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 },
                    new BeastData { uid = "b2", speciesId = "navaja", level = 5 },
                    new BeastData { uid = "b3", speciesId = "garra", level = 7, onRanch = true },
                    new BeastData { uid = "b4", speciesId = "garra", level = 8, onRanch = true },
                    new BeastData { uid = "b5", speciesId = "garra", level = 9, onRanch = true });
                Save(run, saved);
                run.Play(Join(ToTheRancher(), new[] { "click Dejar aquí", "wait 2", "click Sacar", "wait 2", "screen", "click Dejar aquí", "wait 2", "screen" }));

                List<string> full = run.Screen(0);
                Assert.Contains("[label] En el rancho (3/3)", full);
                Assert.Contains("[label] Colmillo Niv. 10   (es la que está desplegada)", full);
                Assert.Contains("[label] Navaja Niv. 5", full);
                Assert.Equal(2, full.Count(l => l == "[button] (disabled) Dejar aquí"));
                Assert.Contains("click: no control \"Dejar aquí\"", run.Output);
                Assert.Contains("[label] Garra Solar vuelve al hangar.", run.Screen(1));
                List<string> after = run.Screen(2);
                Assert.Contains("[label] En el rancho (3/3)", after);
                Assert.Contains("[label] Navaja se queda en el rancho.", after);
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal(new[] { false, true, false, true, true }, p.beasts.Select(b => b.onRanch));
            }
        }

        [Fact]
        public void KillAdvancesEveryAcceptedVillagerQuestItMatches()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // Petra's scrap hunt one kill short, Tomi's wolves begun, Iker's map not accepted.
                PlayerProfile saved = Armed("coloso", 12);
                saved.villagers.Add(new VillagerState { index = 0, accepted = true, progress = 5 });
                saved.villagers.Add(new VillagerState { index = 1, accepted = true, progress = 1 });
                Save(run, saved);
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueAndBoard()) yield return c;
                    GameManager gm = GameManager.Instance;
                    foreach (string c in KillOne(gm, NearestWild(gm, "colmillo"))) yield return c;
                    foreach (string c in Until(() => Toasting(gm, "Tomi · "), 300)) yield return c;
                    yield return "screen";
                }
                run.Play(Script());

                List<string> seen = run.Screen();
                Assert.Contains("[label] Doña Petra · Chatarra con historia: 6/6 — ¡listo, vuelve al pueblo!", seen);
                Assert.Contains("[label] Tomi · El lobo de mi álbum: 2/3", seen);
                // Each kill counts, up to the quest's count: the pack's rush can bring a second
                // wolf down before the game is closed.
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal(6, p.villagers.Single(v => v.index == 0).progress);
                Assert.Equal(Math.Min(3, 1 + Bestiary.Get(p, "colmillo", false).kills), p.villagers.Single(v => v.index == 1).progress);
                Assert.Equal(0, VillagerSystem.State(p, 2).progress);
            }
        }

        [Fact]
        public void LastStoryOfAVillagerGivesHerGiftAndTitle()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // Lía's first two stories told; four beasts in the hangar for her banquet.
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 },
                    new BeastData { uid = "b2", speciesId = "garra", level = 7 },
                    new BeastData { uid = "b3", speciesId = "garra", level = 8 },
                    new BeastData { uid = "b4", speciesId = "navaja", level = 9 });
                saved.villagers.Add(new VillagerState { index = 3, step = 2 });
                // The player chose to show no title (the first one, «Novato», came with the first beast).
                saved.achievements.Add("primera");
                saved.title = "";
                Save(run, saved);
                run.Play(Join(ToVillager("Lía"), new[] { "click Aceptar", "wait 2", "click Entregar", "wait 2", "screen" }));

                List<string> ask = run.Screen(1);
                Assert.Contains("[label] Historia 3 de 3", ask);
                Assert.Contains(ask, l => l.StartsWith("[label] Recompensa: 480 cr · ") && l.EndsWith(" · ¡y un regalo especial!"));
                List<string> done = run.Screen(2);
                Assert.Contains("[label] Historia 3 de 3", done);
                Assert.Contains("[label] ¡Mi nuevo menú es un éxito! Esto es para ti, con cariño de la cantina. Y vuelve cuando quieras, la casa invita.", done);
                Assert.DoesNotContain("[button] Aceptar", done);
                PlayerProfile p = PlayerSteps.Saved(run);
                ForgedWeapon gift = p.forged.Single();
                Assert.Contains(done, l => l.StartsWith("[label] Banquete para la escuadra entregada: +480 cr")
                    && l.EndsWith(". Regalo especial: " + gift.name + " y el título «Amigo de la cantina»."));
                Assert.Equal("Amigo de la cantina", p.title);
                Assert.Equal(3, p.villagers.Single(v => v.index == 3).step);
            }
        }

        [Fact]
        public void MalformedDuelCodesAreRefusedEachWithItsReason()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                Save(run, Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 }));
                string[] codes = null;
                IEnumerable<string> Script()
                {
                    foreach (string c in Continue(300, 30)) yield return c;
                    GameManager gm = GameManager.Instance;
                    string friend = Friend;
                    codes = new[]
                    {
                        "",
                        friend.Substring(0, 13),
                        friend.Substring(0, 5) + "#" + friend.Substring(6),
                        // The level of the friend's beast retyped as 4: the check digits no longer fit.
                        friend.Substring(0, 8) + "04" + friend.Substring(10),
                        Code(2, 0, 3, 0, 0, 1, 0, 0, 0, 0, 0),
                        Code(1, 99, 3, 0, 0, 1, 0, 0, 0, 0, 0),
                        // Typed by hand: lower case, O for 0 and I for 1.
                        friend.ToLowerInvariant().Replace("0", "o").Replace("1", "i"),
                    };
                    foreach (string c in ToTheHangar(gm, "Arena y liga")) yield return c;
                    foreach (string code in codes)
                    {
                        GUIUtility.systemCopyBuffer = code;
                        yield return "click Pegar el código de un amigo";
                        yield return "wait 2";
                        yield return "screen";
                    }
                    yield return "click Copiar el código de mi bestia";
                    yield return "click Pegar el código de un amigo";
                    yield return "wait 2";
                    yield return "screen";
                }
                run.Play(Script());

                string[] reasons =
                {
                    "El código está vacío.",
                    "El código no tiene el largo correcto (¿se cortó al copiarlo?).",
                    "El código tiene letras que no corresponden.",
                    "El código tiene un error (revisa que esté completo y bien escrito).",
                    "Ese código es de otra versión del juego.",
                    "Ese código trae una bestia que este juego no conoce.",
                };
                for (int i = 0; i < reasons.Length; i++)
                {
                    Assert.Contains("[label] Código no válido: " + reasons[i], run.Screen(i));
                    Assert.Contains("[button] (disabled) Pelear el duelo", run.Screen(i));
                }
                Assert.Contains("[button] Pelear: Colmillo de duelo Nv 3", run.Screen(6));
                List<string> own = run.Screen(7);
                Assert.Contains("[label] Ese código es de una de tus propias bestias. El duelo es contra la bestia de un amigo: pídele su código.", own);
                Assert.Contains("[button] (disabled) Pelear el duelo", own);
            }
        }

        [Fact]
        public void AllThreeDailiesGiveTheStreakBonusWhichGrowsOnlyDayAfterDay()
        {
            // The last daily and the last weekly met just before the game was closed, their
            // check (every two seconds) still to come; the streak is six days long.
            PlayerProfile Closed(int lastStreakDay)
            {
                PlayerProfile p = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 });
                p.kills = 200;
                p.daily = Tasks(p, new[] { 0, 3, 1 }, new[] { 15, 2, 1 }, new[] { 0, 3 }, new[] { 150, 12 });
                p.daily.dBase[0] -= 15;
                p.daily.wBase[0] -= 150;
                p.daily.dDone = new[] { false, true, true };
                p.daily.wDone = new[] { false, true };
                p.daily.streak = p.daily.bestStreak = 6;
                p.daily.lastStreakDay = p.daily.day + lastStreakDay;
                return p;
            }
            IEnumerable<string> Script()
            {
                foreach (string c in Continue(300, 30)) yield return c;
                GameManager gm = GameManager.Instance;
                foreach (string c in Until(() => Said(gm, "¡Las 3 diarias listas!"), 300)) yield return c;
                yield return "screen";
                foreach (string c in Until(() => Toasting(gm, "¡Misión SEMANAL cumplida!"), 600)) yield return c;
                yield return "screen";
            }
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                Save(run, Closed(-1));
                run.Play(Script());

                Assert.Contains("[label] ¡Las 3 diarias listas! Racha de 7 día(s): +2 fragmentos y un Núcleo Antiguo (¡7 días seguidos!). Mañana hay nuevas.", run.Screen(0));
                Assert.Contains("[label] ¡Misión SEMANAL cumplida! Derriba 150 bestias salvajes → +1600 cr, +2 fragmentos · ¡semana completa: +1 Núcleo Antiguo!", run.Screen(1));
                DailyState d = PlayerSteps.Saved(run).daily;
                Assert.Equal(7, d.streak);
                Assert.Equal(7, d.bestStreak);
                Assert.Equal(d.day, d.lastStreakDay);
                // One for the seventh day, one for the week, one for the achievement «Constante».
                Assert.Equal(3, PlayerSteps.Saved(run).ancientCores);
            }
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                Save(run, Closed(-3));
                run.Play(Script());

                Assert.Contains("[label] ¡Las 3 diarias listas! Racha de 1 día(s): +1 fragmentos. Mañana hay nuevas.", run.Screen(0));
                DailyState d = PlayerSteps.Saved(run).daily;
                Assert.Equal(1, d.streak);
                Assert.Equal(6, d.bestStreak);
                Assert.Equal(1, PlayerSteps.Saved(run).ancientCores);
            }
        }

        [Fact]
        public void ANewDayDealsNewTasksBeforeYesterdaysArePaid()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // Yesterday's kill task met after its last check, the game closed until today.
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 });
                saved.kills = 200;
                saved.daily = Tasks(saved, new[] { 0, 3, 1 }, new[] { 15, 2, 1 }, new[] { 0, 3 }, new[] { 150, 12 });
                saved.daily.day--;
                saved.daily.dBase[0] -= 20;
                Save(run, saved);
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueToTheHangar("Misiones diarias")) yield return c;
                    yield return "screen";
                }
                run.Play(Script());

                Assert.DoesNotContain("¡Misión diaria cumplida!", run.Output);
                DailyState d = PlayerSteps.Saved(run).daily;
                Assert.Equal(saved.daily.day + 1, d.day);
                Assert.Equal(0, d.dKind[0]);
                Assert.Equal(200, d.dBase[0]);
                Assert.Equal(new[] { false, false, false }, d.dDone);
                Assert.Equal(0, d.dailyDone);
                List<string> tab = run.Screen(0);
                Assert.Contains("[label] Derriba " + d.dGoal[0] + " bestias salvajes / Premio: 280 cr + 19 chatarra", tab);
                Assert.Contains("[label] 0 / " + d.dGoal[0], tab);
            }
        }

        [Fact]
        public void WorldBossIsAnnouncedBeforeTheHourAndStaysAwayTheHourItFell()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // Five minutes before an hour of the Rey Chatarra.
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 });
                Pin(saved, Hour(55, 3));
                Save(run, saved);
                run.Play(Join(Continue(300, 30), new[] { "wait 120", "screen", "key M", "screen" }));

                Assert.Contains("[label] AVISO: en 5 min aparece el jefe de mundo Rey Chatarra (Pradera Central). Prepárate.", run.Screen(0));
                Assert.Contains("[label] Próximo jefe de mundo: Rey Chatarra en 5 min (sale cada hora en punto, 15 min)", run.Screen(1));
            }
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // One minute into an hour of the Rey Chatarra, who fell a moment before the game
                // was closed: the kill's wait is in the save.
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 });
                Pin(saved, Hour(1, 0));
                saved.cdKey.Add("jefemundo");
                saved.cdUntil.Add(saved.clockSeen + TimeSpan.FromMinutes(59).Ticks);
                Save(run, saved);
                run.Play(Join(Continue(300, 30), new[] { "wait 120", "screen" }));

                Assert.DoesNotContain("¡JEFE DE MUNDO!", run.Output);
                Assert.Null(WorldBossSystem.Instance.Boss);
            }
        }

        [Fact]
        public void SuitButtonCyclesThroughTheOwnedSuitsOnlyAndForFree()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // Rojo carreras worn; Negro sigilo owned too, Verde explorador (between them) not.
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 6 });
                saved.suitsOwned = 1 << 1 | 1 << 3;
                saved.pilotSuit = 1;
                Save(run, saved);
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueToTheHangar("Garaje y party")) yield return c;
                    yield return "screen";
                    yield return "click Traje: ";
                    yield return "wait 2";
                    yield return "screen";
                    yield return "click Traje: ";
                    yield return "wait 2";
                    yield return "screen";
                }
                run.Play(Script());

                int money = Money(run.Screen(0));
                Assert.Contains("[button] Traje: Rojo carreras  ►", run.Screen(0));
                Assert.Contains("[button] Traje: Negro sigilo  ►", run.Screen(1));
                List<string> back = run.Screen(2);
                Assert.Contains("[button] Traje: Azul marino  ►", back);
                Assert.Contains("[label] Traje: Azul marino.", back);
                Assert.Equal(money, Money(back));
                Assert.Equal(0, PlayerSteps.Saved(run).pilotSuit);
            }
        }

        // ---------------- helpers ----------------

        /// <summary>
        /// A saved game with these beasts (the first one active), past the story's first steps so
        /// that wild beasts have their usual levels, with the tutorial cards off, the first rank
        /// already called and the clock at half past the next hour (no world boss out, none
        /// announced).
        /// </summary>
        static PlayerProfile Saved(params BeastData[] beasts)
        {
            var p = new PlayerProfile { version = GameVersion.SaveFormat, storyStarted = true, storyStep = 2, tutorialsOff = true };
            p.beasts.AddRange(beasts);
            p.activeBeastUid = beasts[0].uid;
            // The call for the first rank's exam, made when its merits came in.
            p.rankReadyNotified = 1;
            Pin(p, Hour(30));
            return p;
        }

        /// <summary>A saved game with one beast of this level and a mythic railgun of its level, forged over long play.</summary>
        static PlayerProfile Armed(string species, int level)
        {
            ForgedWeapon rail = Forge.Create(PartSlot.Weapon, WeaponType.Rail, Rarity.Mitica, level);
            PlayerProfile p = Saved(new BeastData { uid = "b1", speciesId = species, level = level, weaponId = rail.Id });
            p.forged.Add(rail);
            return p;
        }

        /// <summary>
        /// The next local hour, at this minute (and, for a boss, the first such hour that is
        /// its). A clock mark saved ahead of the machine's time holds the game's clock there.
        /// </summary>
        static DateTime Hour(int minute, int boss = -1)
        {
            DateTime now = DateTime.Now;
            DateTime t = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Local).AddHours(1).AddMinutes(minute);
            while (boss >= 0 && WorldBossSystem.IndexFor(t.Ticks / TimeSpan.TicksPerHour) != boss) t = t.AddHours(1);
            return t;
        }

        static void Pin(PlayerProfile p, DateTime local)
        {
            p.localSeen = local.Ticks;
            p.clockSeen = local.ToUniversalTime().Ticks;
        }

        static DateTime PinnedUtc(PlayerProfile p) => new DateTime(p.clockSeen, DateTimeKind.Utc);

        /// <summary>Today's three tasks and this week's two, dealt already (counted from now on).</summary>
        static DailyState Tasks(PlayerProfile p, int[] dKind, int[] dGoal, int[] wKind, int[] wGoal)
        {
            int today = (int)(new DateTime(p.localSeen).Date - new DateTime(2026, 1, 5)).TotalDays;
            return new DailyState
            {
                day = today, week = Mathf.FloorToInt(today / 7f),
                dKind = dKind, dGoal = dGoal, dBase = dKind.Select(k => DailySystem.Counter(p, k)).ToArray(), dDone = new bool[3],
                wKind = wKind, wGoal = wGoal, wBase = wKind.Select(k => DailySystem.Counter(p, k)).ToArray(), wDone = new bool[2]
            };
        }

        /// <summary>The code a friend's game copies for its beast: a level-3 colmillo.</summary>
        static string Friend => DuelSystem.Encode(new BeastData { uid = "f1", speciesId = "colmillo", level = 3, weaponId = "w_pulse_1" });

        /// <summary>
        /// A duel code of these eleven values in the format the game reads: two base-34 digits a
        /// value, then two check digits (a sum chained ×31 modulo 1150 from 7), in groups of four.
        /// </summary>
        static string Code(params int[] v)
        {
            const string digits = "0123456789ABCDEFGHJKLMNPQRSTUVWXYZ";
            string Two(int x) => "" + digits[x / 34] + digits[x % 34];
            int sum = 7;
            string body = "";
            foreach (int x in v) { body += Two(x); sum = (sum * 31 + x) % 1150; }
            body += Two(sum);
            return "MB-" + string.Join("-", Enumerable.Range(0, 6).Select(i => body.Substring(i * 4, 4)));
        }

        static Transform Named(string name) =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name == name);

        static IEnumerable<string> ContinueAndBoard() => Join(Continue(300, 30), CallAndBoard(10, 10));

        /// <summary>Continue, walk to the rancher and talk to her (E).</summary>
        static IEnumerable<string> ToTheRancher()
        {
            foreach (string c in Continue(300, 30)) yield return c;
            foreach (string c in WalkTo(GameManager.Instance, Named("Ranchera").position, 2.5f)) yield return c;
            yield return "key E";
            yield return "wait 2";
            yield return "screen";
        }

        /// <summary>Continue, walk to a villager, look at the sign and talk (E).</summary>
        static IEnumerable<string> ToVillager(string name)
        {
            foreach (string c in Continue(300, 30)) yield return c;
            foreach (string c in WalkTo(GameManager.Instance, Named("Aldeano_" + name).position, 2.5f)) yield return c;
            yield return "screen";
            yield return "key E";
            yield return "wait 2";
            yield return "screen";
        }

        /// <summary>Continue, then to the hangar's terminal and a section.</summary>
        static IEnumerable<string> ContinueToTheHangar(string section)
        {
            foreach (string c in Continue(300, 30)) yield return c;
            foreach (string c in ToTheHangar(GameManager.Instance, section)) yield return c;
        }

        /// <summary>Walk to the hangar's terminal, open it (E) and pick a section.</summary>
        static IEnumerable<string> ToTheHangar(GameManager gm, string section)
        {
            foreach (string c in WalkTo(gm, gm.World.terminalPos, 3f)) yield return c;
            yield return "key E";
            yield return "wait 2";
            yield return "click " + section;
            yield return "wait 2";
        }

        /// <summary>On foot, running: to a point.</summary>
        static IEnumerable<string> WalkTo(GameManager gm, Vector3 at, float reach)
        {
            yield return "hold W";
            yield return "hold LeftShift";
            foreach (string c in DriveTo(gm, () => at, reach)) yield return c;
            yield return "release W";
            yield return "release LeftShift";
            yield return "wait 10";
        }

        /// <summary>The point at this bearing on the strip between the town's wall (52 m) and the edge of its safe zone.</summary>
        static Vector3 Ring(float deg) => Quaternion.Euler(0f, deg, 0f) * new Vector3(0f, 0f, 58f);

        /// <summary>
        /// With W held: out of the walled town by the east gate if the target lies that way, else
        /// by the north one (the hangar stands before the south one), then round the wall to the
        /// side of the target.
        /// </summary>
        static IEnumerable<string> LeaveTownToward(GameManager gm, Vector3 target)
        {
            if (!gm.IsInTown(gm.PlayerPosition, 5f)) yield break;
            foreach (Vector3 p in RoundTheWall(target))
                foreach (string c in DriveTo(gm, () => p, 5f, 150)) yield return c;
        }

        /// <summary>
        /// The gate (the east one between the houses, past the hangar's terminal), then points
        /// outside the wall every 45° toward the target's side.
        /// </summary>
        static List<Vector3> RoundTheWall(Vector3 target)
        {
            float to = Mathf.Atan2(target.x, target.z) * Mathf.Rad2Deg;
            float a = Mathf.Abs(Mathf.DeltaAngle(90f, to)) <= 45f ? 90f : 0f;
            var points = a > 0f
                ? new List<Vector3> { new Vector3(25f, 0f, 4f), new Vector3(78f, 0f, 4f) }
                : new List<Vector3> { new Vector3(0f, 0f, 45f), new Vector3(0f, 0f, 78f) };
            for (; Mathf.Abs(Mathf.DeltaAngle(a, to)) > 45f; a += 45f * Mathf.Sign(Mathf.DeltaAngle(a, to)))
            {
                float next = (a + 45f * Mathf.Sign(Mathf.DeltaAngle(a, to))) * Mathf.Deg2Rad;
                points.Add(new Vector3(Mathf.Sin(next) * 78f, 0f, Mathf.Cos(next) * 78f));
            }
            return points;
        }

        /// <summary>Mounted: out of town toward a wild beast and shoot it down.</summary>
        static IEnumerable<string> KillOne(GameManager gm, BeastController wild)
        {
            yield return "hold W";
            foreach (string c in LeaveTownToward(gm, wild.transform.position)) yield return c;
            yield return "release W";
            foreach (string c in Fight(gm, wild)) yield return c;
        }

        /// <summary>
        /// Closes in to 20 m of the wild beast, brings it below a fifth of its life in blows of the
        /// pilot's beast (shooting a running beast down to just that takes long), which stuns
        /// it, and holds T beside it, the shield (Q) up, until it is tamed.
        /// </summary>
        static IEnumerable<string> Tame(GameManager gm, BeastController wild)
        {
            yield return "hold W";
            foreach (string c in DriveTo(gm, () => wild.transform.position, 20f)) yield return c;
            yield return "release W";
            while (wild.IsAlive && !wild.Weakened) wild.TakeDamage(wild.stats.maxHp * 0.05f, wild.transform.position, gm.Deployed);
            // The shots it fired before land first.
            yield return "wait 15";
            yield return "key Q";
            yield return "hold T";
            foreach (string c in Until(() => Said(gm, "¡Domé a"), 300)) yield return c;
            yield return "release T";
        }

        /// <summary>The nearest wild beast (of this species, if given) that is no boss.</summary>
        static BeastController NearestWild(GameManager gm, string species = null) =>
            gm.Spawner.All().Where(b => b != null && b.IsAlive && b.team == Team.Wild && !b.IsBoss && (species == null || b.data.speciesId == species))
                .OrderBy(b => Vector3.Distance(b.transform.position, gm.PlayerPosition)).First();

        /// <summary>A number of the HUD's wallet («Créditos 900»).</summary>
        static int Hud(List<string> screen, string what) =>
            int.Parse(screen.First(l => l.StartsWith("[label] " + what + " ")).Split(' ')[2]);
    }
}

