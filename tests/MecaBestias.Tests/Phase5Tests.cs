using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static MecaBestias.Tests.PlayerSteps;

namespace MecaBestias.Tests
{
    /// <summary>
    /// Phase 5 behind the demo gate: relics, the Echo tower (floors, checkpoints, the awakening
    /// trial), evolution routes, academies, the night hunt, extreme weather and the Leviathan.
    /// Each test sets the phase itself and plays through the player, steering between commands.
    /// </summary>
    public class Phase5Tests
    {
        static GameManager Gm => GameManager.Instance;

        // ============================ Tests of the jobs ============================

        [Fact]
        public void RelicEquippedInTheHangarRaisesTheBeast()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                // Relics drop from bosses (tower boss floors, dungeons, titans): one is already found.
                PlayerProfile p = Veteran();
                p.relics.Add("escama_titan");
                Save(run, p);
                run.Play(Join(Start(), new[] { "screen" }, ToTerminal(),
                    new[] { "key E", "wait 5", "click Registro", "wait 2", "click Reliquias (", "wait 2", "click Equipar", "wait 2", "screen",
                            "key E", "wait 5", "screen" }));

                List<string> hangar = run.Screen(1);
                Assert.Contains("[label] RELIQUIAS  equipadas 1/3", hangar);
                Assert.Contains("[button] Quitar", hangar);
                // Escama de Titán: +10% de vida máxima, on the beast in the field at once.
                Assert.Equal(Mathf.RoundToInt(MaxHp(run.Screen(0)) * 1.10f), MaxHp(run.Screen(2)), 1f);
                Assert.Equal(new[] { "escama_titan" }, Saved(run).relicsEquipped);
            }
        }

        [Fact]
        public void TowerFloorsAreClimbedAndLeftWithWhatWasWon()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                // A level-40 beast with a launcher (long play) clears the first floors.
                Save(run, Veteran());
                run.Play(TowerRun());

                Assert.Contains("[label] [E] Entrar a la Torre del Eco (empiezas en el piso 1 · récord 0)", run.Screen(0));
                Assert.Contains("[label] TORRE  Piso 1   enemigos: 2", run.Screen(1));
                Assert.Contains("[label] [E] Subir al piso 2", run.Screen(2));
                Assert.Contains("[label] TORRE  Piso 2   enemigos: 2", run.Screen(3));
                Assert.Contains("[label] [E] Salir de la torre con lo ganado", run.Screen(4));
                Assert.Contains(run.Screen(5), l => l.StartsWith("[label] Salí de la torre en el piso 2. Ganado en total: ") && l.EndsWith("Récord: piso 2."));
                PlayerProfile saved = Saved(run);
                Assert.Equal(2, saved.towerBest);
                Assert.Equal(1, saved.towerRuns);
                Assert.True(saved.credits > 700 && saved.scrap > 0);
            }
        }

        [Fact]
        public void TowerStartsAtTheCheckpointOfTheRecord()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                // A record of floor 17 takes seventeen floors of fights to reach.
                PlayerProfile p = Veteran();
                p.towerBest = 17;
                Save(run, p);
                run.Play(Join(Start(), ToTower(), new[] { "screen", "key E", "wait 5", "screen" }));

                Assert.Contains("[label] [E] Entrar a la Torre del Eco (empiezas en el piso 11 · récord 17)", run.Screen(0));
                Assert.Contains("[label] TORRE  Piso 11   enemigos: 4", run.Screen(1));
                Assert.Equal(1, Saved(run).towerRuns);
            }
        }

        [Fact]
        public void AwakeningTrialWonAwakensTheBeastThatWentAlone()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                PlayerProfile p = ReadyToAwaken();
                // A companion in the party: the trial is fought alone.
                p.beasts.Add(new BeastData { uid = "b2", speciesId = "garra", nickname = "Sombra", level = 30, purity = 4 });
                p.companionUids.Add("b2");
                Save(run, p);
                int inTrial = -1;
                run.Play(Join(Start(), ToTerminal(),
                    new[] { "key E", "wait 5", "click Mejorar", "wait 2", "click PREPARAR PRUEBA · " + RouteName(0), "wait 2", "screen", "key E", "wait 5" },
                    ToTower(), new[] { "screen", "key E", "wait 60", "screen" },
                    Then(() => inTrial = Gm.Companions.Count),
                    new[] { "key R" }, FightTower(), new[] { "wait 60", "screen" }));

                Assert.Contains($"[label] Prueba lista: {RouteName(0)}. Despliégala y entra a la Torre del Eco.", run.Screen(0));
                Assert.Contains($"[label] [E] Prueba del Despertar: Rayo contra su Eco → {RouteName(0)} · cuesta 25000 créditos y 40 fragmentos aunque pierdas", run.Screen(1));
                Assert.Contains($"[label] DESPERTAR Ω  {RouteName(0)}   Ecos: 1", run.Screen(2));
                // Sombra stays out of the trial and is shown on her way, then comes back.
                Assert.Equal(0, inTrial);
                Assert.Contains("[label] Llegando...", run.Screen(2));
                Assert.Contains($"[label] ¡Rayo Ω despertó por la ruta {RouteName(0)}! {EvoRoutes.Desc[0]}", run.Screen(3));
                Assert.Single(Gm.Companions);
                PlayerProfile saved = Saved(run);
                BeastData d = saved.beasts[0];
                Assert.True(d.evolved);
                Assert.Equal(0, d.evoRoute);
                Assert.Equal("", saved.awakenUid);
                // The attempt (25000 and 40) is paid on entering; the cores only because it won.
                Assert.Equal(10, saved.fragments);
                Assert.Equal(0, saved.resonantCores);
                Assert.Equal(0, saved.ancientCores);
            }
        }

        [Fact]
        public void FuryRouteIsWonAgainstTheClockAndEachRouteGivesItsBonuses()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                Save(run, ReadyToAwaken());
                var routes = new BeastStats[3];
                run.Play(Join(Start(), ToTerminal(),
                    new[] { "key E", "wait 5", "click Mejorar", "wait 2", "click PREPARAR PRUEBA · " + RouteName(1), "wait 2", "key E", "wait 5" },
                    ToTower(), new[] { "key E", "wait 5", "screen", "key R" },
                    FightTower(), new[] { "wait 60", "screen" }, FromTower(), ToTerminal(), new[] { "key E", "wait 5", "click Mejorar", "wait 2", "screen" },
                    Then(() =>
                    {
                        BeastData b = Gm.Profile.beasts[0];
                        for (int r = 0; r < 3; r++) { b.evoRoute = r; routes[r] = BeastStats.Compute(b); }
                        b.evoRoute = 1;
                    })));

                Assert.Contains($"[label] DESPERTAR Ω  {RouteName(1)}   tiempo: 75 s", run.Screen(0));
                Assert.Contains($"[label] ¡Rayo Ω despertó por la ruta {RouteName(1)}! {EvoRoutes.Desc[1]}", run.Screen(1));
                Assert.Contains($"[label] Ruta: {RouteName(1)}  {EvoRoutes.Desc[1]}", run.Screen(2));
                Assert.Equal(1, Saved(run).beasts[0].evoRoute);
                // Every part of each route holds on the awakened beast, crit and damage taken too.
                BeastStats classic = routes[0], fury = routes[1], titan = routes[2];
                Assert.Equal(classic.firepower * 1.15f, fury.firepower, 0.001f);
                Assert.Equal(classic.speed * 1.10f, fury.speed, 0.01f);
                Assert.Equal(classic.critChance + 0.05f, fury.critChance, 0.0001f);
                Assert.Equal(classic.maxHp * 0.92f, fury.maxHp, 0.5f);
                Assert.Equal(classic.maxHp * 1.20f, titan.maxHp, 0.5f);
                Assert.Equal(classic.defense + 8f, titan.defense, 0.01f);
                Assert.Equal(1f - (1f - classic.dmgReduction) * 0.9f, titan.dmgReduction, 0.0001f);
                Assert.Equal(classic.speed * 0.92f, titan.speed, 0.01f);
            }
        }

        [Fact]
        public void AcademyTaskIsTrackedAndPaid()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                // A smith (Academia de Forja) who has forged five pieces this week.
                PlayerProfile p = Smith(5, 0, 0, 0);
                Save(run, p);
                run.Play(Join(Start(), ToTerminal(),
                    new[] { "key E", "wait 5", "click Rango y academias", "wait 2", "screen", "click Forja", "wait 2", "click FORJAR AL AZAR", "wait 5",
                            "click Rango y academias", "wait 2", "screen", "key E", "wait 5", "screen" }));

                string forge = Guilds.Tasks[1][0].text;     // "Forja 6 piezas"
                Assert.Contains($"[label] ○ {forge}  5/6", run.Screen(0));
                Assert.Contains($"[label] {Smiths}  ·  rango 1/5  ·  siguiente rango: 0/100", run.Screen(0));
                Assert.Contains($"[label] ● {forge}  6/6", run.Screen(1));
                Assert.Contains($"[label] {Smiths}  ·  rango 1/5  ·  siguiente rango: 50/100", run.Screen(1));
                Assert.Contains(run.Screen(2), l => l.StartsWith($"[label] {Guilds.Names[1]}: encargo cumplido ({forge}). +") && l.EndsWith(" XP de comandante, +50 reputación."));
                PlayerProfile saved = Saved(run);
                Assert.Equal(50, saved.guildRep[1]);
                Assert.Equal(1, saved.guildClaimed);
                Assert.True(saved.cmdXp > 0f);
            }
        }

        [Fact]
        public void NightAlphaComesAtNightAndPaysLunarEssence()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                // The Alpha is a level-30 legendary: a beast able to face it takes long play.
                Save(run, Veteran(100));
                BeastController alpha = null;
                run.Play(Join(Start(), DebugKeys(), Repeat(4, "key F8", "wait 2"), new[] { "wait 10", "screen" },
                    Until(() => (alpha = NightAlpha()) != null, "wait 60", 80), new[] { "screen" },
                    OutOfTown(() => alpha.transform.position), Lazy(() => GoTo(() => alpha.transform.position, 60f, 800)), new[] { "key R" },
                    Lazy(() => Fight(() => new[] { alpha }, () => !alpha.IsAlive)), new[] { "wait 5", "screen" }));

                Assert.Contains(run.Screen(0), l => l.StartsWith("[label] Cae la noche: las Umbras salen a cazar"));
                Assert.Contains("[label] ¡Un ALFA NOCTURNO apareció! Búscalo con la brújula (violeta).", run.Screen(1));
                // A legendary (×5 on the kill), not an elite guardian (×3).
                Assert.True(alpha.legendary && !alpha.elite);
                Assert.Contains(run.Screen(2), l => l.StartsWith("[label] ¡Cayó el Alfa Nocturno! +10 Esencia lunar y "));
                PlayerProfile saved = Saved(run);
                Assert.Equal(1, saved.nightAlphas);
                Assert.True(saved.lunarEssence >= 10);
            }
        }

        [Fact]
        public void ExtremeWeatherOfEachKindStartsAndEnds()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                // A beast that rides out of the town to the tundra and the volcano takes long play.
                Save(run, Veteran(100));
                ExtremeWeather w = null;
                Vector3 tc = Vector3.zero;
                // Started where it belongs (F3), then waited out in the town, where no wild beast
                // comes and no eruption falls.
                IEnumerable<string> WaitOut() => Join(Until(() => !w.Active, "wait 60", 150),
                    Until(() => Gm.Toasts.Any(t => t.text.EndsWith(" terminó.")), "wait 10", 100), new[] { "screen" });
                run.Play(Join(Start(), DebugKeys(), Then(() => { w = ExtremeWeather.Instance; tc = Gm.World.townCenter; }),
                    // The meadow round the town: meteors.
                    new[] { "key F3", "wait 2", "screen" }, WaitOut(),
                    // The tundra, out by the west gate: the aurora.
                    Lazy(() => Route(tc, new Vector3(-30f, 0f, 2f), new Vector3(-65f, 0f, 0f), new Vector3(-235f, 0f, 0f))),
                    new[] { "key F3", "wait 2", "screen" }, Lazy(() => Route(tc, new Vector3(-65f, 0f, 0f), new Vector3(-30f, 0f, 2f))), WaitOut(),
                    // The volcano, out by the east gate: the eruption.
                    Lazy(() => Route(tc, new Vector3(65f, 0f, 0f), new Vector3(45f, 0f, -205f))),
                    new[] { "key F3", "wait 2", "screen" }, Lazy(() => Route(tc, new Vector3(0f, 0f, -65f), new Vector3(0f, 0f, -46f))), WaitOut()));

                // In the order played: meteors (LLUVIA DE METEORITOS), aurora, eruption.
                var kinds = new[] { ExtremeWeather.Kind.Meteoritos, ExtremeWeather.Kind.Aurora, ExtremeWeather.Kind.Erupcion };
                string[] banner = { "75 s · recoge los fragmentos estelares", "120 s · +50% XP · +3% doma", "90 s · esquiva los círculos naranjas" };
                for (int k = 0; k < 3; k++)
                {
                    string name = ExtremeWeather.Names[(int)kinds[k]];
                    Assert.Contains($"[label] {name}   {banner[k]}", run.Screen(2 * k));
                    Assert.Contains($"[label] {name} terminó.", run.Screen(2 * k + 1));
                    Assert.DoesNotContain(run.Screen(2 * k + 1), l => l.StartsWith($"[label] {name}   "));
                }
                Assert.Equal(7, Saved(run).weatherSeen);
            }
        }

        [Fact]
        public void LeviathanEmergesFromTheLakeAndFalls()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                // A boss twelve times a level-30 beast: facing it takes long play.
                Save(run, Veteran(100));
                BeastController boss = null;
                Vector3 tc = Vector3.zero;
                run.Play(Join(Start(), DebugKeys(), new[] { "key F2", "wait 5", "screen" },
                    Then(() => { boss = Gm.Leviathan.Boss; tc = Gm.World.townCenter; }),
                    // Out by the east gate and down the east bank of the river to the lake shore.
                    Lazy(() => Route(tc, new Vector3(30f, 0f, 2f), new Vector3(65f, 0f, 0f), new Vector3(200f, 0f, -100f), new Vector3(222f, 0f, -345f))),
                    new[] { "screen", "key R" }, Lazy(() => Fight(() => new[] { boss }, () => !boss.IsAlive, 6000, 95f)), new[] { "wait 5", "screen" }));

                Assert.Contains(run.Screen(0), l => l.StartsWith("[label] ¡El agua del lago hierve...! ¡EL LEVIATÁN EMERGIÓ!"));
                Assert.Contains("[label] LEVIATÁN · Nv 30   fase 1/3 · olas cada pocos segundos", run.Screen(1));
                Assert.Contains(run.Screen(2), l => l.StartsWith("[label] ¡Derrotamos al Leviatán! Dejó "));
                Assert.DoesNotContain(run.Screen(2), l => l.StartsWith("[label] LEVIATÁN · Nv"));
                Assert.Equal(1, Saved(run).leviathans);
            }
        }

        // ============================ The rules under them ============================

        [Fact]
        public void RelicSlotsStopAtThreeUntilOneIsTakenOff()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                // Four relics found (boss drops) and three of them worn.
                PlayerProfile p = Veteran();
                p.relics.AddRange(new[] { "colmillo_alfa", "escama_titan", "pluma_cefiro", "corazon_magma" });
                p.relicsEquipped.AddRange(new[] { "escama_titan", "pluma_cefiro", "corazon_magma" });
                Save(run, p);
                run.Play(Join(Start(), ToTerminal(),
                    new[] { "key E", "wait 5", "click Registro", "wait 2", "click Reliquias (", "wait 2", "click Equipar", "wait 2", "screen",
                            "click Quitar", "wait 2", "click Equipar", "wait 2", "screen" }));

                Assert.Contains("[label] Solo puedes llevar 3 reliquias. Quítate una primero.", run.Screen(0));
                Assert.Contains("[label] RELIQUIAS  equipadas 3/3", run.Screen(0));
                Assert.Contains("[label] RELIQUIAS  equipadas 3/3", run.Screen(1));
                Assert.Equal(new[] { "pluma_cefiro", "corazon_magma", "colmillo_alfa" }, Saved(run).relicsEquipped);
            }
        }

        [Fact]
        public void TowerRunEndsWhenTheBeastFalls()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                // A beast of level 1 that does not fight: the first floor finishes it.
                Save(run, Veteran(1));
                run.Play(Join(Start(), ToTower(), new[] { "key E" }, Until(() => !Gm.InTower, "wait 30", 100), new[] { "wait 5", "screen" }));

                Assert.Contains("[label] Me sacaron de la torre en el piso 0. Ganado en total: 0 créditos, 0 chatarra, 0 fragmentos. Récord: piso 0.", run.Screen(0));
                Assert.Contains("[label] Piloto  a pie", run.Screen(0));
                Assert.False(Gm.InArena);
                PlayerProfile saved = Saved(run);
                Assert.Equal(0, saved.towerBest);
                Assert.Equal(1, saved.towerRuns);
                Assert.Equal(0f, saved.beasts[0].hpFraction);
            }
        }

        [Fact]
        public void AwakeningTrialLostCostsTheAttemptAndTheBond()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                PlayerProfile p = ReadyToAwaken();
                p.awakenUid = "b1";     // prepared in the hangar, as the trial tests do
                p.awakenRoute = 1;
                Save(run, p);
                run.Play(Join(Start(), ToTower(), new[] { "key E", "wait 5", "screen" }, Until(() => !Gm.InTower, "wait 60", 100), new[] { "wait 5", "screen" }));

                Assert.Contains($"[label] DESPERTAR Ω  {RouteName(1)}   tiempo: 75 s", run.Screen(0));
                Assert.Contains(run.Screen(1), l => l.StartsWith("[label] La prueba del Despertar terminó: ")
                    && l.EndsWith(" Rayo baja a 50% de sincronía y pierde 2 mazmorras del vínculo."));
                PlayerProfile saved = Saved(run);
                BeastData d = saved.beasts[0];
                Assert.False(d.evolved);
                Assert.Equal(50f, d.sync);
                Assert.Equal(8, d.bondDungeons);
                Assert.Equal("", saved.awakenUid);
                // The attempt is paid even so; the cores are kept.
                Assert.Equal(10, saved.fragments);
                Assert.Equal(1, saved.resonantCores);
                Assert.Equal(3, saved.ancientCores);
            }
        }

        [Fact]
        public void AcademyWeekPaysItsPrizeOnTheThirdTask()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                // Two tasks done and nine tower floors this week: a week of play.
                Save(run, Smith(6, 2, 9, 0b011, 50));
                run.Play(TowerFloorOne());

                Assert.Contains(run.Screen(2), l => l.StartsWith($"[label] {Guilds.Names[1]}: encargo cumplido ({Guilds.Tasks[1][2].text}). +")
                    && l.Contains(" ¡Semana completa! Premio: ") && l.Contains($" ¡RANGO 2! Desbloqueas: {Guilds.RankReward(1, 2)}.")
                    && l.EndsWith(" Ya puedes llevar 2 compañeras con IA."));
                PlayerProfile saved = Saved(run);
                Assert.Equal(150, saved.guildRep[1]);
                Assert.Equal(0b111, saved.guildClaimed);
                Assert.Contains(saved.forged, f => f.Rarity == Rarity.Epica);
            }
        }

        [Fact]
        public void AcademyScrollStartsOverInANewWeek()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                // Last week's scroll, two tasks paid, and the reputation they gave.
                PlayerProfile p = Smith(6, 2, 9, 0b011, 150);
                p.guildWeek = Week - 1;
                Save(run, p);
                run.Play(Join(Start(), ToTerminal(), new[] { "key E", "wait 5", "click Rango y academias", "wait 2", "screen" }));

                List<string> s = run.Screen(0);
                Guilds.TaskDef[] tasks = Guilds.Tasks[1];
                for (int i = 0; i < 3; i++) Assert.Contains($"[label] ○ {tasks[i].text}  0/{tasks[i].goal}", s);
                // The reputation earned stays.
                Assert.Contains($"[label] {Smiths}  ·  rango 2/5  ·  siguiente rango: 150/250", s);
                PlayerProfile saved = Saved(run);
                Assert.Equal(Week, saved.guildWeek);
                Assert.Equal(0, saved.guildClaimed);
                Assert.Equal(new[] { 0, 0, 0 }, saved.guildProg);
            }
        }

        [Fact]
        public void NightHunterSellsForEssenceAndSaysWhenTheRelicIsARepeat()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                // Essence from a few nights, and every relic already found.
                PlayerProfile p = Veteran();
                p.lunarEssence = 53;
                p.relics.AddRange(Relics.Ids);
                Save(run, p);
                run.Play(Join(Start(), ToTerminal(), new[] { "key E", "wait 5", "click Pueblo", "wait 2", "click Cazador nocturno", "wait 2", "screen",
                    "click 8 esencias", "wait 2", "click 45 esencias", "wait 120", "screen" }));

                Assert.Contains(run.Screen(0), l => l.StartsWith("[label] CAZADOR NOCTURNO  Esencia lunar: 53"));
                List<string> after = run.Screen(1);
                Assert.Contains("[label] +2 fragmentos.", after);
                // The repeat is told (the relic's name, then what it turned into).
                Assert.Contains(after, l => l.StartsWith("[label] reliquia repetida (") && l.EndsWith(") → +5 fragmentos"));
                Assert.Contains(after, l => l.StartsWith("[button] (disabled) ") && l.EndsWith(" 8 esencias"));
                PlayerProfile saved = Saved(run);
                Assert.Equal(0, saved.lunarEssence);
                Assert.Equal(7, saved.fragments);
                Assert.Equal(Relics.Ids.Length, saved.relics.Count);
            }
        }

        [Fact]
        public void LeviathanWaitsForABeastOfLevelFifteen()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(5);
                // A beast one level short of what the Leviathan waits for.
                Save(run, Veteran(14));
                run.Play(Join(Start(), DebugKeys(), new[] { "key F2", "wait 5", "screen", "wait 120", "screen" }));

                Assert.Contains("[label] [Prueba] El Leviatán emergerá en cuanto pilotes una bestia Nv 15+.", run.Screen(0));
                Assert.DoesNotContain(run.Screen(1), l => l.Contains("LEVIATÁN"));
                Assert.Null(Gm.Leviathan.Boss);
                Assert.Equal(0, Saved(run).leviathans);
            }
        }

        // ============================ Saved games ============================

        /// <summary>
        /// A saved game past the novice school (which holds back storms and weather), its
        /// achievements already told, with Rayo, a wolf of the given level: from level 21 with a
        /// tier-4 launcher, at 100 awakened and fully fitted. A beast like it takes long play.
        /// </summary>
        static PlayerProfile Veteran(int level = 40)
        {
            var p = new PlayerProfile { version = GameVersion.SaveFormat, storyStarted = true, storyStep = 3, tutorialsOff = true, ranksVer = 1 };
            p.achievements.AddRange(Achievements.All.Select(a => a.id));
            var d = new BeastData { uid = "b1", speciesId = "colmillo", nickname = "Rayo", level = level, purity = Progression.PurityFor(level), sync = 100f };
            if (level >= 21) { d.weaponId = "w_missile_4"; d.plateId = "p_5"; }
            if (level >= 100) { d.evolved = true; d.evoRoute = 2; d.engineId = "e_5"; d.generatorId = "g_5"; }
            p.beasts.Add(d);
            p.activeBeastUid = "b1";
            return p;
        }

        /// <summary>
        /// Everything the awakening asks for (level 40, rank, ten dungeons and a crypt with her,
        /// cores and the price), and a rail cannon: its first shot in overdrive fells an Eco.
        /// </summary>
        static PlayerProfile ReadyToAwaken()
        {
            PlayerProfile p = Veteran();
            // A fast-firing weapon, so a trial against its Eco (a copy of it) is won on many hits,
            // not on who lands the first of two rail shots.
            p.beasts[0].weaponId = "w_laser_3";
            p.beasts[0].bondDungeons = 10;
            p.beasts[0].bondCrypts = 1;
            p.rank = Progression.AwakenRank;
            p.resonantCores = 1;
            p.ancientCores = 3;
            p.credits = 30000;
            p.fragments = 50;
            return p;
        }

        /// <summary>A commander of level 5 who chose the smith (Academia de Forja), with that week's scroll.</summary>
        static PlayerProfile Smith(int forged, int dungeons, int floors, int claimed, int rep = 0)
        {
            PlayerProfile p = Veteran();
            p.cmdLevel = 5;
            p.spec = 1;
            p.academyVer = 1;
            p.guild = 1;
            p.clockSeen = MidWeek.Ticks;
            p.guildWeek = Week;
            p.guildProg = new List<int> { forged, dungeons, floors };
            p.guildClaimed = claimed;
            p.guildRep = new List<int> { 0, rep, 0, 0, 0, 0 };
            p.credits = 50000;
            p.scrap = 5000;
            return p;
        }

        // Names the game keeps in tables, filled in the language of the process's first run:
        // read from there, the expected text holds whatever ran before.
        static string RouteName(int r) => EvoRoutes.Names[r];
        static string Smiths => Guilds.Names[1] + "  " + Guilds.Leaders[1];

        /// <summary>The beast's maximum life on the HUD ("Vida 1557/1557").</summary>
        static float MaxHp(List<string> screen)
        {
            string l = screen.First(s => s.StartsWith("[label] Vida ") && s.Contains("/"));
            return float.Parse(l.Substring(l.IndexOf('/') + 1));
        }

        // ============================ The player's hands ============================

        /// <summary>Runs an action at this point of the script (between two commands).</summary>
        static IEnumerable<string> Then(Action a)
        {
            a();
            yield break;
        }

        /// <summary>A script made only when it is reached (it reads what the game holds then).</summary>
        static IEnumerable<string> Lazy(Func<IEnumerable<string>> make)
        {
            foreach (string s in make()) yield return s;
        }

        static IEnumerable<string> Repeat(int n, params string[] commands) => Enumerable.Repeat(commands, n).SelectMany(x => x);

        static IEnumerable<string> Until(Func<bool> done, string step, int max)
        {
            for (int i = 0; i < max && !done(); i++) yield return step;
        }

        /// <summary>Continue the saved game, call the beast (C) and get on it (F).</summary>
        static IEnumerable<string> Start() => Join(Continue(300, 30), CallAndBoard(5, 5));

        /// <summary>F2–F10 are the editor's test keys.</summary>
        static IEnumerable<string> DebugKeys() => Then(() => GameManager.DebugKeys = true);

        /// <summary>Ride towards a point (turning the camera with the mouse) until within reach.</summary>
        static IEnumerable<string> GoTo(Func<Vector3> where, float within, int maxSteps = 600)
        {
            yield return "hold W";
            Vector3 last = Gm.PlayerPosition;
            for (int i = 0; i < maxSteps; i++)
            {
                Vector3 d = where() - Gm.PlayerPosition;
                d.y = 0f;
                if (d.magnitude < within) break;
                yield return Turn(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
                // Caught on something: a jump.
                if (i % 20 == 19)
                {
                    if ((Gm.PlayerPosition - last).magnitude < 2f) yield return "key Space";
                    last = Gm.PlayerPosition;
                }
                yield return "wait 4";
            }
            yield return "release W";
            yield return "wait 5";
        }

        /// <summary>Ride through points set from the town's centre.</summary>
        static IEnumerable<string> Route(Vector3 from, params Vector3[] points) =>
            points.SelectMany(w => GoTo(() => from + w, 4f, 1500));

        /// <summary>Round the hangar's east side to the tower's portal, south of it.</summary>
        static IEnumerable<string> ToTower() => Lazy(() => Join(Route(Gm.World.townCenter, new Vector3(16.5f, 0f, 0f), new Vector3(16.5f, 0f, -40f)),
            GoTo(() => Gm.World.townCenter + new Vector3(4f, 0f, -44f), 1.5f)));

        /// <summary>Out of the town by its east or west gate, the one on the way to a point.</summary>
        static IEnumerable<string> OutOfTown(Func<Vector3> toward) => Lazy(() =>
        {
            float side = Mathf.Sign(toward().x - Gm.World.townCenter.x);
            return Route(Gm.World.townCenter, new Vector3(30f * side, 0f, 2f), new Vector3(65f * side, 0f, 0f));
        });

        /// <summary>Back from the portal round the hangar's east side.</summary>
        static IEnumerable<string> FromTower() => Lazy(() => Route(Gm.World.townCenter, new Vector3(16.5f, 0f, -40f), new Vector3(16.5f, 0f, 0f)));

        static IEnumerable<string> ToTerminal() => Lazy(() => GoTo(() => Gm.World.terminalPos, Gm.Deployed.Radius + 4f));

        /// <summary>A mouse move that turns the camera to this yaw (and this pitch, if given).</summary>
        static string Turn(float yaw, float? pitch = null)
        {
            ThirdPersonCamera cam = Gm.Cam;
            Vector3 now = cam.transform.eulerAngles;
            float sens = cam.sensitivity * Settings.Sensitivity;
            float dy = pitch.HasValue ? -Mathf.DeltaAngle(now.x, pitch.Value) / sens : 0f;
            return FormattableString.Invariant($"mouse {Mathf.DeltaAngle(now.y, yaw) / sens:0.###} {dy:0.###}");
        }

        /// <summary>Aim the camera at a point.</summary>
        static string Look(Vector3 at)
        {
            Vector3 d = at - Gm.Cam.transform.position;
            float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            return Turn(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, pitch);
        }

        /// <summary>
        /// Aim at the nearest foe and fire (left click) while there is energy, until done; with
        /// keepAway, back off (S) when nearer than that.
        /// </summary>
        static IEnumerable<string> Fight(Func<IEnumerable<BeastController>> foes, Func<bool> done, int maxFrames = 3000, float keepAway = 0f)
        {
            bool back = false;
            for (int i = 0; i < maxFrames && !done(); i++)
            {
                BeastController me = Gm.Deployed;
                if (me == null) break;
                BeastController t = foes().Where(e => e != null && e.IsAlive)
                    .OrderBy(e => (e.transform.position - me.transform.position).sqrMagnitude).FirstOrDefault();
                if (t == null) { yield return "wait 1"; continue; }
                bool near = keepAway > 0f && (t.transform.position - me.transform.position).magnitude < keepAway;
                if (near != back)
                {
                    back = near;
                    yield return back ? "hold S" : "release S";
                    continue;
                }
                if (i % 2 == 0) yield return Look(AimAssist.Chest(t));
                else yield return me.energy >= 25f ? "lmb" : "wait 1";
            }
            if (back) yield return "release S";
        }

        // The tower's own foes and pads, read for aiming and steering only.
        static List<BeastController> TowerFoes() => Private<List<BeastController>>(Gm.Tower, "enemies");
        static Transform TowerPad(string name) => Private<Transform>(Gm.Tower, name);

        static T Private<T>(object o, string field) =>
            (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>Fight in the tower until the floor is cleared or the tower is left.</summary>
        static IEnumerable<string> FightTower() =>
            Lazy(() => Fight(TowerFoes, () => !Gm.InTower || (Gm.Tower.Cleared && !Gm.Tower.InTrial)));

        /// <summary>Floor 1 and 2, then out by the purple pad.</summary>
        static IEnumerable<string> TowerRun() => Join(Start(), ToTower(),
            new[] { "screen", "key E", "wait 5", "screen" }, FightTower(),
            Lazy(() => GoTo(() => TowerPad("liftPad").position, 3f)), new[] { "screen", "key E", "wait 5", "screen" }, FightTower(),
            Lazy(() => GoTo(() => TowerPad("exitPad").position, 3f)), new[] { "screen", "key E", "wait 5", "screen" });

        /// <summary>Into the tower, floor 1 cleared, the radio read.</summary>
        static IEnumerable<string> TowerFloorOne() => Join(Start(), ToTower(),
            new[] { "screen", "key E", "wait 5", "screen" }, FightTower(), new[] { "wait 5", "screen" });

        static BeastController NightAlpha() =>
            UnityEngine.Object.FindObjectsByType<BeastController>(FindObjectsSortMode.None).FirstOrDefault(b => b.name == "AlfaNocturno" && b.IsAlive);
    }
}
