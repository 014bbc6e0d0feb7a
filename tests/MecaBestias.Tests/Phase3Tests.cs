using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static MecaBestias.Tests.PlayerSteps;

namespace MecaBestias.Tests
{
    /// <summary>
    /// Phase 3 behind the demo gate: legendaries, recipes, races and the support drone, each
    /// played through the player, then the rules they rest on. Each sets the phase once its run
    /// has chosen Spanish: the game's tables keep the language of their first use, and the saves
    /// below make some of them (the forge's) before the game starts.
    /// </summary>
    public class Phase3Tests
    {
        // ---------------- the jobs ----------------

        [Fact]
        public void LegendaryAppearsAtNightInItsBiomeAndFallsWithItsLoot()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(3);
                // A mythic railgun: a legendary has five times the life of a wild beast.
                PlayerProfile saved = Tank(10, Forge.Create(PartSlot.Weapon, WeaponType.Rail, Rarity.Mitica, 10));
                saved.beasts[0].hpFraction = 1f;
                Tracker(saved);
                Save(run, saved);
                BeastController lumen = null;
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueAndBoard()) yield return c;
                    GameManager gm = GameManager.Instance;
                    // Night in the meadow: the clock starts at 09:00 and night comes after 11.5 h
                    // of game time (11.5 minutes of play).
                    foreach (string c in NightUntilALegendary(gm)) yield return c;
                    lumen = gm.Legendaries.Current;
                    if (lumen == null) yield break;
                    // Turned toward it: the compass names only what lies ahead.
                    yield return Face(lumen.transform.position, "F1");
                    yield return "wait 2";
                    yield return "screen";
                    yield return "hold W";
                    foreach (string c in LeaveTownToward(gm, lumen.transform.position)) yield return c;
                    yield return "release W";
                    foreach (string c in Fight(gm, lumen)) yield return c;
                    foreach (string c in Glance()) yield return c;
                }
                run.Play(Script());

                Assert.NotNull(lumen);
                List<string> seen = run.Screen(0);
                Assert.Contains(seen, l => l.StartsWith("[label] ¡Algo brilla a lo lejos! Es Lumen, una bestia LEGENDARIA (Colmillo Nv 12)."));
                Assert.Contains(seen, l => Regex.IsMatch(l, @"^\[label\] LEGENDARIA \d+m$"));
                List<string> fell = Screens(run, 1, 3);
                Assert.Contains(fell, l => l.StartsWith("[label] Lumen cayó y se desvaneció... dejó ") && l.EndsWith(". Volverá algún día."));
                Assert.Contains(fell, l => l.StartsWith("[label] Derribada: Colmillo Nv 12  +"));
                Assert.False(lumen.IsAlive);
                Assert.Null(GameManager.Instance.Legendaries.Current);
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal(new[] { "lumen" }, p.legendariesSeen);
                Assert.Empty(p.legendaries);
                Assert.True(p.kills >= 1);
            }
        }

        [Fact]
        public void RecipeIsAppliedToAForgedWeaponInTheHangar()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(3);
                // A forged weapon and biome materials: both come from long play.
                ForgedWeapon pulse = Forge.Create(PartSlot.Weapon, WeaponType.Pulse, Rarity.Comun, 10);
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10, weaponId = pulse.Id });
                saved.forged.Add(pulse);
                saved.credits = 5000;
                saved.mats = new[] { 10, 10, 10 };
                Save(run, saved);
                IEnumerable<string> Script()
                {
                    yield return "wait 30";
                    yield return "click Continuar";
                    yield return "wait 30";
                    GameManager gm = GameManager.Instance;
                    yield return "hold W";
                    foreach (string c in DriveTo(gm, () => gm.World.terminalPos, 3f)) yield return c;
                    yield return "release W";
                    yield return "key E";
                    yield return "click Forja";
                    yield return "wait 2";
                    yield return "screen";
                    yield return "click Vampírica";
                    yield return "wait 2";
                    yield return "screen";
                }
                run.Play(Script());

                List<string> before = run.Screen(0);
                Assert.Contains("[label] Receta:", before);
                Assert.Contains("[button] Vampírica", before);
                int credits = Money(before);
                List<string> after = run.Screen();
                Assert.Contains("[label] Cambiar receta:", after);
                Assert.DoesNotContain("[button] Vampírica", after);
                Assert.Contains("[label] Receta: Vampírica  6% del daño que haces cura a tu bestia.", after);
                Assert.Contains(after, l => l.EndsWith(": receta Vampírica. 6% del daño que haces cura a tu bestia."));
                Assert.Equal(credits - Recipes.Credits, Money(after));
                Assert.Contains(after, l => l.StartsWith("[label] Chatarra ") && l.EndsWith("   Ámbar 6   Magma 6   Hielo 10"));
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal(1, p.forged.Single().recipe);
                Assert.Equal(new[] { 6, 6, 10 }, p.mats);
            }
        }

        [Fact]
        public void RaceFromThePadThroughTheRingsGivesATimeAndAMedal()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(3);
                Save(run, Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 }));
                int creditsBefore = 0;
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueAndBoard()) yield return c;
                    GameManager gm = GameManager.Instance;
                    foreach (string c in ToThePad(gm, 0)) yield return c;
                    yield return "screen";
                    creditsBefore = gm.Profile.credits;
                    foreach (string c in Race(gm)) yield return c;
                    foreach (string c in MapThenPad(gm, 0)) yield return c;
                }
                run.Play(Script());

                Assert.Contains(run.Screen(0), l => Regex.IsMatch(l, @"^\[label\] \[E\] Carrera: Circuito de la Pradera  ·  oro en 0:\d\d\.\d$"));
                Assert.Contains(run.Screen(1), l => l.StartsWith("[label] CARRERA  Circuito de la Pradera   "));
                PlayerProfile p = PlayerSteps.Saved(run);
                RaceRecord rec = p.races.Single(r => r.track == 0);
                Assert.InRange(rec.medal, 1, 3);
                // The map marks the pad with the medal; back on the pad, the prompt gives the time.
                Assert.Contains("[label] Carrera (" + RaceSystem.MedalName(rec.medal) + ")", run.Screen(2));
                Assert.Contains("[label] [E] Carrera: Circuito de la Pradera (récord " + RaceSystem.TimeText(rec.best) + ")",
                    run.Screen(3).Select(l => l.Split("  ·  ")[0]));
                Assert.Equal(1, p.raceMedals);
                Assert.True(p.credits > creditsBefore);
            }
        }

        [Fact]
        public void DroneModesCycleWithBAndEachActs()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(3);
                // A level-3 drone (19000 credits, 53 fragments, 15 of each material): long play.
                PlayerProfile saved = Tank(30, Forge.Create(PartSlot.Weapon, WeaponType.Rail, Rarity.Comun, 30));
                saved.droneLevel = 3;
                Save(run, saved);
                float repaired = 0f, unrepaired = 0f;
                BeastController shot = null, harvested = null;
                int killsBefore = 0;
                bool fired = false;
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueAndBoard()) yield return c;
                    GameManager gm = GameManager.Instance;
                    BeastController mine = gm.Deployed;
                    yield return "screen";
                    float h = mine.hp;
                    yield return "wait 120";
                    repaired = (mine.hp - h) / mine.stats.maxHp;
                    yield return "key B";
                    yield return "screen";
                    h = mine.hp;
                    yield return "wait 120";
                    unrepaired = (mine.hp - h) / mine.stats.maxHp;
                    // Ataque: the drone alone brings down the nearest wild beast; the pilot holds fire.
                    shot = NearestWild(gm, l => true);
                    killsBefore = gm.Profile.kills;
                    float lastShot = BeastController.LastPlayerShot;
                    yield return "hold W";
                    foreach (string c in LeaveTownToward(gm, shot.transform.position)) yield return c;
                    foreach (string c in DriveTo(gm, () => shot.transform.position, 15f)) yield return c;
                    yield return "release W";
                    for (int i = 0; i < 120 && shot.IsAlive; i++) yield return "wait 10";
                    fired = BeastController.LastPlayerShot != lastShot;
                    foreach (string c in Glance()) yield return c;
                    // Recolector: the next kill, the pilot's own, brings more scrap.
                    yield return "key B";
                    yield return "screen";
                    harvested = NearestWild(gm, PaysMoreWith(1.3f));
                    foreach (string c in Fight(gm, harvested)) yield return c;
                    foreach (string c in Glance()) yield return c;
                    yield return "key B";
                    yield return "screen";
                    yield return "key B";
                }
                run.Play(Script());

                Assert.Contains("[label] B Dron: Reparación", run.Screen(0));
                Assert.Contains("[label] B Dron: Ataque", run.Screen(1));
                // The self-repair (4%/s) runs in every mode; Reparación adds 1.5%/s × 2.
                Assert.True(repaired > unrepaired + 0.04f, repaired + " vs " + unrepaired);
                Assert.False(fired);
                Assert.False(shot.IsAlive);
                Assert.Contains(Screens(run, 2, 3), l => l.StartsWith("[label] Derribada: " + shot.species.name + " Nv " + shot.data.level + "  +"));
                Assert.Contains("[label] B Dron: Recolector", run.Screen(5));
                Assert.False(harvested.IsAlive);
                // +15% × 2 on the kill's scrap, then the economy's 0.75 rounded at random: more
                // than the kill could pay without the drone.
                int scrap = KillScrap(Screens(run, 6, 3), harvested);
                float v = Mathf.RoundToInt((3 + harvested.data.level) * 1.3f) * Econ.Scrap;
                Assert.InRange(scrap, Mathf.FloorToInt(v), Mathf.CeilToInt(v));
                Assert.Contains("[label] B Dron: Reparación", run.Screen(9));
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal((int)DroneSystem.Mode.Ataque, p.droneMode);
                Assert.True(p.kills >= killsBefore + 2);
            }
        }

        [Fact]
        public void DroneCardComesOnceTheGadgetsCardWasSeen()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(3);
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 });
                saved.droneLevel = 1;
                saved.gadgets[0] = true;
                saved.tutorialsOff = false;
                saved.tutorialsSeen = new List<string> { "primeros_pasos", "pilotar", "aparatos" };
                Save(run, saved);
                // No shot yet, as at a fresh start: a card waits 4 s after the last one.
                BeastController.LastPlayerShot = -99f;
                run.Play(ContinueAndBoard().Concat(new[] { "wait 60", "screen" }));
                Assert.Contains("[label] Dron de apoyo", run.Screen(0));
            }
        }

        // ---------------- the rules they rest on ----------------

        [Fact]
        public void LegendaryLeavesWhenDayComesAndThePlayerIsFarButStaysSeen()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(3);
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 });
                Tracker(saved);
                Save(run, saved);
                BeastController lumen = null;
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueAndBoard()) yield return c;
                    GameManager gm = GameManager.Instance;
                    // Night, then day: a day is 24 minutes of play.
                    foreach (string c in NightUntilALegendary(gm)) yield return c;
                    lumen = gm.Legendaries.Current;
                    if (lumen == null) yield break;
                    Vector3 spot = lumen.transform.position;
                    yield return "hold W";
                    foreach (string c in LeaveTownToward(gm, spot)) yield return c;
                    foreach (string c in DriveTo(gm, () => lumen.transform.position, 70f)) yield return c;
                    yield return "release W";
                    SkySystem.Instance.hour = 10f;
                    yield return "wait 30";
                    yield return "screen";
                    // Round the wall to the far side of the town, until it is gone.
                    float from = Mathf.Atan2(gm.PlayerPosition.x, gm.PlayerPosition.z) * Mathf.Rad2Deg;
                    yield return "hold W";
                    for (int k = 1; k <= 4 && lumen; k++)
                    {
                        float a = (from + 45f * k) * Mathf.Deg2Rad;
                        Vector3 side = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 78f;
                        foreach (string c in DriveTo(gm, () => side, 5f, 150))
                        {
                            if (!lumen) break;
                            yield return c;
                        }
                    }
                    yield return "release W";
                    foreach (string c in Glance()) yield return c;
                }
                run.Play(Script());

                Assert.NotNull(lumen);
                // By day but near, it stays.
                Assert.Contains(run.Screen(0), l => Regex.IsMatch(l, @"^\[label\] LEGENDARIA \d+m$"));
                Assert.Contains("[label] Lumen desapareció en la distancia...", Screens(run, 1, 3));
                Assert.DoesNotContain(run.Screen(), l => l.StartsWith("[label] LEGENDARIA"));
                Assert.Null(GameManager.Instance.Legendaries.Current);
                Assert.False((bool)lumen);
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal(new[] { "lumen" }, p.legendariesSeen);
                Assert.Empty(p.legendaries);
            }
        }

        [Fact]
        public void RecipesActInBattleVampiricHealsTheShooterAndCosechaAddsAQuarterOfScrap()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(3);
                // Two forged railguns with their recipes (applying one in the hangar is the job's
                // test).
                ForgedWeapon harvest = Forge.Create(PartSlot.Weapon, WeaponType.Rail, Rarity.Comun, 30);
                harvest.recipe = 4;
                ForgedWeapon vampiric = Forge.Create(PartSlot.Weapon, WeaponType.Rail, Rarity.Comun, 30);
                vampiric.recipe = 1;
                PlayerProfile saved = Tank(30, harvest, vampiric);
                // Low enough that the ride out doesn't repair it all and a heal can show.
                saved.beasts[0].hpFraction = 0.2f;
                Save(run, saved);
                float healedHarvest = 0f, healedVampiric = 0f;
                BeastController reaped = null, drained = null;
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueAndBoard()) yield return c;
                    GameManager gm = GameManager.Instance;
                    // The self-repair waits 3 s after a shot, so while the beast shoots only a
                    // recipe can heal it.
                    float last = gm.Deployed.hp, healed = 0f;
                    bool firing = false;
                    void Step()
                    {
                        if (gm.Deployed == null) return;
                        if (firing) healed += Mathf.Max(0f, gm.Deployed.hp - last);
                        last = gm.Deployed.hp;
                        firing = Time.time - BeastController.LastPlayerShot < 2.5f;
                    }
                    reaped = NearestWild(gm, PaysMoreWith(1.25f));
                    yield return "hold W";
                    foreach (string c in LeaveTownToward(gm, reaped.transform.position)) yield return c;
                    yield return "release W";
                    foreach (string c in Fight(gm, reaped, Step)) yield return c;
                    healedHarvest = healed;
                    foreach (string c in Glance()) yield return c;
                    yield return "key Digit2";
                    drained = NearestWild(gm, l => true);
                    healed = 0f;
                    firing = false;
                    foreach (string c in Fight(gm, drained, Step)) yield return c;
                    healedVampiric = healed;
                }
                run.Play(Script());

                Assert.False(reaped.IsAlive);
                // +25% on the kill's scrap, then the economy's 0.75 rounded at random: more than
                // the kill could pay without the recipe.
                int scrap = KillScrap(Screens(run, 0, 3), reaped);
                float v = Mathf.RoundToInt((3 + reaped.data.level) * 1.25f) * Econ.Scrap;
                Assert.InRange(scrap, Mathf.FloorToInt(v), Mathf.CeilToInt(v));
                Assert.Equal(0f, healedHarvest);
                Assert.False(drained.IsAlive);
                Assert.True(healedVampiric > 0f);
            }
        }

        [Fact]
        public void RaceMedalPaysOnceTheBestTimeStaysAndGettingOffCancels()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(3);
                // Gold already won here in 20 s: a record that takes races to reach.
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 });
                saved.races.Add(new RaceRecord { track = 0, medal = 3, best = 20f });
                saved.raceMedals = 1;
                Save(run, saved);
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueAndBoard()) yield return c;
                    GameManager gm = GameManager.Instance;
                    foreach (string c in ToThePad(gm, 0)) yield return c;
                    foreach (string c in Race(gm)) yield return c;
                    foreach (string c in MapThenPad(gm, 0)) yield return c;
                    yield return "key E";
                    yield return "wait 30";
                    yield return "key F";
                    foreach (string c in Glance()) yield return c;
                }
                run.Play(Script());

                Assert.False(GameManager.Instance.Races.Active);
                Assert.Contains("[label] Carrera (ORO)", run.Screen(1));
                Assert.Contains("[label] [E] Carrera: Circuito de la Pradera (récord 0:20.0)", run.Screen(2).Select(l => l.Split("  ·  ")[0]));
                Assert.Contains("[label] Carrera cancelada.", Screens(run, 3, 3));
                PlayerProfile p = PlayerSteps.Saved(run);
                RaceRecord rec = p.races.Single(r => r.track == 0);
                Assert.Equal(3, rec.medal);
                Assert.Equal(20f, rec.best);
                Assert.Equal(1, p.raceMedals);
            }
        }

        [Fact]
        public void DroneIsBoughtInTheHangarAndBDoesNothingWithoutItOrInThere()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(3);
                // The first drone's price, earned over play.
                PlayerProfile saved = Saved(new BeastData { uid = "b1", speciesId = "colmillo", level = 10 });
                saved.credits = DroneSystem.UpCredits[0];
                saved.fragments = DroneSystem.UpFragments[0];
                Save(run, saved);
                IEnumerable<string> Script()
                {
                    yield return "wait 30";
                    yield return "click Continuar";
                    yield return "wait 30";
                    GameManager gm = GameManager.Instance;
                    yield return "key B";
                    yield return "wait 2";
                    yield return "screen";
                    yield return "hold W";
                    foreach (string c in DriveTo(gm, () => gm.World.terminalPos, 3f)) yield return c;
                    yield return "release W";
                    yield return "key E";
                    yield return "click Pueblo";
                    yield return "click Dron y gadgets";
                    yield return "wait 2";
                    yield return "screen";
                    yield return "click Comprar dron";
                    yield return "key B";
                    yield return "wait 2";
                    yield return "screen";
                    yield return "key E";
                    yield return "key B";
                    yield return "wait 2";
                    yield return "screen";
                }
                run.Play(Script());

                List<string> none = run.Screen(0);
                Assert.DoesNotContain(none, l => l.StartsWith("[label] B Dron") || l.StartsWith("[label] Dron: modo"));
                Assert.Contains(run.Screen(1), l => l.StartsWith("[label] DRON DE APOYO  □□□  (no lo tienes)"));
                Assert.Contains(run.Screen(1), l => l.StartsWith("[button] Comprar dron: 2000 cr + 8 frag"));
                List<string> bought = run.Screen(2);
                Assert.Contains("[label] ¡Tienes dron de apoyo! Cambia su modo con B.", bought);
                // B in the hangar leaves the mode alone.
                Assert.Contains("[label] DRON DE APOYO  ■□□  modo: Reparación (B para cambiar)", bought);
                Assert.DoesNotContain(bought, l => l.StartsWith("[label] Dron: modo"));
                List<string> field = run.Screen(3);
                Assert.Contains("[label] B Dron: Ataque", field);
                Assert.Contains(field, l => l.StartsWith("[label] Dron: modo Ataque — "));
                PlayerProfile p = PlayerSteps.Saved(run);
                Assert.Equal(1, p.droneLevel);
                Assert.Equal((int)DroneSystem.Mode.Ataque, p.droneMode);
                Assert.Equal(0, p.fragments);
            }
        }

        // ---------------- helpers ----------------

        /// <summary>
        /// A saved game with these beasts (the first one active), past the story's first steps so
        /// that wild beasts have their usual levels, and with the tutorial cards off.
        /// </summary>
        static PlayerProfile Saved(params BeastData[] beasts)
        {
            var p = new PlayerProfile { version = GameVersion.SaveFormat, storyStarted = true, storyStep = 2, tutorialsOff = true };
            p.beasts.AddRange(beasts);
            p.activeBeastUid = beasts[0].uid;
            return p;
        }

        /// <summary>
        /// A tamer commander with «Rastro legendario»: checks every 30 s, each a 55% roll. Only
        /// the roll decides when a legendary comes, so the wait is bounded (twelve checks).
        /// </summary>
        static void Tracker(PlayerProfile p)
        {
            p.spec = (int)Commander.Spec.Domador;
            p.cmdNodes.Add(new TalentRank { id = "do_rastro", rank = 1 });
        }

        /// <summary>
        /// A coloso of this level at half life in forged mythic armour and plate, with these forged
        /// weapons in its two slots: gear and levels that take long play.
        /// </summary>
        static PlayerProfile Tank(int level, params ForgedWeapon[] weapons)
        {
            ForgedWeapon armour = Forge.CreateArmor("bastion", Rarity.Mitica, level);
            ForgedWeapon plate = Forge.Create(PartSlot.Plate, WeaponType.None, Rarity.Mitica, level);
            PlayerProfile p = Saved(new BeastData
            {
                uid = "b1", speciesId = "coloso", level = level, purity = Progression.PurityFor(level), hpFraction = 0.5f,
                armorId = armour.Id, plateId = plate.Id, weaponId = weapons[0].Id, weapon2Id = weapons.Length > 1 ? weapons[1].Id : ""
            });
            p.forged.Add(armour);
            p.forged.Add(plate);
            p.forged.AddRange(weapons);
            return p;
        }

        /// <summary>Continue the saved game, call the beast with C and get on with F.</summary>
        static IEnumerable<string> ContinueAndBoard() => Join(Continue(30, 30), CallAndBoard(10, 10));

        /// <summary>
        /// With W held: out of the walled town by its north gate (the hangar stands before the
        /// south one), then round the wall to the side of the target.
        /// </summary>
        static IEnumerable<string> LeaveTownToward(GameManager gm, Vector3 target)
        {
            foreach (Vector3 p in RoundTheWall(target))
                foreach (string c in DriveTo(gm, () => p, 5f, 150)) yield return c;
        }

        /// <summary>The north gate, then points outside the wall every 45° toward the target's side.</summary>
        static List<Vector3> RoundTheWall(Vector3 target)
        {
            var points = new List<Vector3> { new Vector3(0f, 0f, 45f), new Vector3(0f, 0f, 78f) };
            float to = Mathf.Atan2(target.x, target.z) * Mathf.Rad2Deg;
            for (float a = 0f; Mathf.Abs(Mathf.DeltaAngle(a, to)) > 45f; a += 45f * Mathf.Sign(Mathf.DeltaAngle(a, to)))
            {
                float next = (a + 45f * Mathf.Sign(Mathf.DeltaAngle(a, to))) * Mathf.Deg2Rad;
                points.Add(new Vector3(Mathf.Sin(next) * 78f, 0f, Mathf.Cos(next) * 78f));
            }
            return points;
        }

        /// <summary>Night from now on, then waits (at most 75 × 300 frames) until a legendary comes.</summary>
        static IEnumerable<string> NightUntilALegendary(GameManager gm)
        {
            SkySystem.Instance.hour = 21f;
            for (int i = 0; i < 75 && gm.Legendaries.Current == null; i++) yield return "wait 300";
        }

        /// <summary>Drive onto the start pad of a track.</summary>
        static IEnumerable<string> ToThePad(GameManager gm, int track)
        {
            gm.Races.StartPos(track, out Vector3 pad);
            yield return "hold W";
            if (gm.IsInTown(gm.PlayerPosition, 5f))
                foreach (string c in LeaveTownToward(gm, pad)) yield return c;
            foreach (string c in DriveTo(gm, () => pad, 3f)) yield return c;
            yield return "release W";
            yield return "wait 20";
        }

        /// <summary>E on the pad, the countdown, then every ring in turn at full speed and back to the first.</summary>
        static IEnumerable<string> Race(GameManager gm)
        {
            yield return "key E";
            yield return "wait 200";
            yield return "screen";
            yield return "hold W";
            yield return "hold LeftShift";
            for (int i = 0; i < 2000 && gm.Races.Active; i++)
            {
                gm.Races.TryGetMarker(out Vector3 ring);
                yield return Face(ring, "F1");
                yield return "wait 6";
            }
            yield return "release W";
            yield return "release LeftShift";
            yield return "wait 2";
        }

        /// <summary>M for the map and M again, then back onto the pad, where the prompt shows.</summary>
        static IEnumerable<string> MapThenPad(GameManager gm, int track)
        {
            yield return "key M";
            yield return "screen";
            yield return "key M";
            foreach (string c in ToThePad(gm, track)) yield return c;
            yield return "screen";
        }

        /// <summary>Three looks a second apart: a notice may wait its turn behind two others.</summary>
        static IEnumerable<string> Glance()
        {
            for (int i = 0; i < 3; i++)
            {
                yield return "wait " + (i == 0 ? 2 : 60);
                yield return "screen";
            }
        }

        /// <summary>The lines of n screens from the first one on.</summary>
        static List<string> Screens(GameRun run, int first, int n) =>
            Enumerable.Range(first, n).SelectMany(i => run.Screen(i)).ToList();

        /// <summary>The nearest wild beast, no boss nor alpha, of a level that fits.</summary>
        static BeastController NearestWild(GameManager gm, Func<int, bool> fits) =>
            gm.Spawner.All().Where(b => b != null && b.IsAlive && b.team == Team.Wild && !b.IsBoss && !b.elite && fits(b.data.level))
                .OrderBy(b => Vector3.Distance(b.transform.position, gm.PlayerPosition)).First();

        /// <summary>
        /// Levels whose kill, with this scrap bonus, pays more than it could without it: a kill
        /// pays 3 + level scrap, times 0.75 rounded up or down at random.
        /// </summary>
        static Func<int, bool> PaysMoreWith(float bonus) => level =>
            Mathf.FloorToInt(Mathf.RoundToInt((3 + level) * bonus) * Econ.Scrap) > Mathf.CeilToInt((3 + level) * Econ.Scrap);

        /// <summary>The scrap of a kill's notice on the screen («Derribada: … +N chatarra …»).</summary>
        static int KillScrap(List<string> screen, BeastController wild)
        {
            string line = screen.First(l => l.StartsWith("[label] Derribada: " + wild.species.name + " Nv " + wild.data.level + "  +"));
            return int.Parse(Regex.Match(line, @"\+(\d+) chatarra").Groups[1].Value);
        }
    }
}
