/*
 * Integration tests for phase 6: the season pass, photo mode, act 4 and the five regions. Each
 * test writes a save through SaveProfile, runs the game as a GameRun and feeds it a script of
 * player commands ("key", "click", "wait", "screen", …) built by yield-returning iterators, which
 * may also read live GameManager state between steps. Checks come after Play returns, against the
 * captured screens, the run's output, the saved profile and, where a Studio server runs, its
 * account store. Locals assigned inside a script iterator are read after Play, so Play has to
 * drive the script to its end first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MecaBestias.Server;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;
using static MecaBestias.Tests.PlayerSteps;

namespace MecaBestias.Tests
{
    /// <summary>
    /// Phase 6 behind the demo gate, second half: seasons and the season pass, photo mode, act 4
    /// of the story and the five regions. Each test sets the phase itself and plays through the
    /// player, then the rules they rest on.
    /// </summary>
    public class Phase6RegionTests
    {
        // ============================ The saved game ============================

        /// <summary>
        /// The game's clock: half past the next hour, held there by the clock marks of the save,
        /// which run ahead of the machine's time. At that minute no world boss is out or
        /// announced, and the season is that moment's month.
        /// </summary>
        static readonly DateTime Clock = DateTime.Today.AddHours(DateTime.Now.Hour + 1.5);

        /// <summary>The season the game is in, as it numbers it (year × 12 + month − 1).</summary>
        static int ThisSeason
        {
            get
            {
                // The season number is taken from UTC, the same time base as clockSeen in
                // SaveProfile, so a test run near midnight still agrees with the saved clock.
                DateTime u = Clock.ToUniversalTime();
                // Each month adds one, and December to January does too: year×12 + 11 becomes
                // (year+1)×12 + 0.
                return u.Year * 12 + u.Month - 1;
            }
        }

        /// <summary>
        /// Writes the save the game continues from. Regions open at beast levels 30 to 90 and act 4
        /// follows act 3, so the profile holds what long play gives: act 3 done and awakened beasts
        /// of `level` with top parts and homing missiles.
        /// </summary>
        static void SaveProfile(GameRun run, Action<PlayerProfile> set = null, int level = 100, int party = 0)
        {
            // Every save starts at the current save format, with tutorials off, the villain beaten
            // and the story at the end of act 3.
            var p = new PlayerProfile { version = GameVersion.SaveFormat, storyStep = Story.Act3End, tutorialsOff = true, villainDefeated = true };
            // Both clock marks come from Clock, which is ahead of the machine's time, so the game
            // starts at that saved moment and not at the real one.
            p.localSeen = Clock.Ticks;
            p.clockSeen = Clock.ToUniversalTime().Ticks;
            // `party` extra beasts of the same level go into the save along with the lead beast.
            AddTopBeasts(p, "coloso", level, party);
            // The caller's changes run before the achievement pass, so achievements earned by
            // those changes are marked too.
            set?.Invoke(p);
            // What such a save has earned on the way is already earned: no notices for it.
            foreach (AchievementDef a in Achievements.All)
                if (!p.achievements.Contains(a.id) && a.check(p)) p.achievements.Add(a.id);
            // The profile is written only after every change, so the game reads it whole when it
            // continues.
            Save(run, p);
        }

        // ============================ The player's hands ============================

        /// <summary>From the start, on foot to the hangar's terminal, then E.</summary>
        static IEnumerable<string> ToHangar()
        {
            var gm = GameManager.Instance;
            // A deployed beast stops at its own radius plus 3 from the terminal. On foot the
            // player stops 2.5 away.
            foreach (string c in Go(gm.World.terminalPos, gm.Piloting ? gm.Deployed.Radius + 3f : 2.5f, 900)) yield return c;
            yield return "key E";
            yield return "wait 3";
        }

        // ============================ The server ============================

        /// <summary>A server stand-in started for one test, with one new account on it.</summary>
        sealed class Studio : IDisposable
        {
            /// <summary>
            /// The same password is used both to create the account and to type in SignIn.
            /// </summary>
            const string Password = "secreto1";
            /// <summary>
            /// The server starts as soon as the Studio is built, before the constructor body
            /// creates the account.
            /// </summary>
            readonly WebApplication app = StudioServer.Start();
            public string Address => StudioServer.Address(app);
            /// <summary>
            /// Ten hex characters from a new Guid make each test's account new, so tests never
            /// share Shadow or purchases.
            /// </summary>
            public readonly string Email = "p" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com";

            /// <summary>
            /// The account exists before the game starts, so SignIn can log straight in.
            /// </summary>
            public Studio() { StudioServer.CreateAccount(Email, Password); }

            /// <summary>
            /// Each read takes Store.Lock and looks the account up again, so tests see what the
            /// server wrote during the run.
            /// </summary>
            public Account Account { get { lock (Store.Lock) return Store.ByEmail(Email); } }

            /// <summary>The title's "Iniciar sesión", then the local save goes up to the account.</summary>
            public IEnumerable<string> SignIn()
            {
                // The long wait gives the title screen time to appear before its button is
                // clicked.
                yield return "wait 60";
                yield return "click Iniciar sesión";
                yield return "type " + Email;
                yield return "key Tab";
                yield return "type " + Password;
                yield return "click Entrar";
                yield return "wait 5";
                // "Sí, subirla" accepts the upload of the local save, so the account starts from
                // the profile that SaveProfile wrote.
                yield return "click Sí, subirla";
                yield return "wait 3";
            }

            /// <summary>
            /// The server is stopped and disposed synchronously, so it is down before the next test
            /// starts another one.
            /// </summary>
            public void Dispose()
            {
                app.StopAsync().GetAwaiter().GetResult();
                app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }

        // ============================ Each job ============================

        [Fact]
        public void SeasonPassRisesWithLeaguePointsAndItsPaidRouteIsRefused()
        {
            // Studio is declared first, so it is disposed last and the server outlives the game
            // run.
            using (var studio = new Studio())
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // The game finds the server through this environment variable, which is set before
                // Play starts the game.
                Environment.SetEnvironmentVariable("MB_SERVER", studio.Address);
                // Five points short of the pass's first level this month. The party goes into the
                // arena too: the wave's beasts are only three levels below its own.
                SaveProfile(run, p => { p.seasonId = ThisSeason; p.seasonPoints = 495; p.passSeason = ThisSeason; }, party: 2);
                run.Play(Script());
                // A local iterator, so it can close over studio and read GameManager.Instance once
                // the game is running.
                IEnumerable<string> Script()
                {
                    foreach (string c in studio.SignIn()) yield return c;
                    foreach (string c in Continue()) yield return c;
                    var gm = GameManager.Instance;
                    foreach (string c in ToHangar()) yield return c;
                    yield return "click Arena y liga";
                    yield return "wait 2";
                    yield return "screen";
                    yield return "click ENTRAR A LA ARENA";
                    yield return "wait 2";
                    // The first wave comes after a countdown; its beasts are fought till none is left.
                    for (int start = Time.frameCount; Time.frameCount - start < 1500 && !(gm.Arena.Wave >= 1 && gm.Arena.BetweenWaves) && gm.Deployed != null;)
                    {
                        BeastController t = Nearest(b => true);
                        // If no beast is near yet, for example during the countdown, wait ten
                        // frames and look again.
                        if (t == null) { yield return "wait 10"; continue; }
                        foreach (string c in Fight(t, 120)) yield return c;
                    }
                    // E leaves the arena once the wave is over. The pass level-up notice is then
                    // awaited before going back to the hangar.
                    yield return "key E";
                    yield return "wait 2";
                    foreach (string c in WaitFor("Pase de temporada", 15)) yield return c;
                    foreach (string c in ToHangar()) yield return c;
                    yield return "click Tienda Shadow";
                    yield return "wait 2";
                    yield return "click Pase y cápsulas";
                    yield return "wait 2";
                    yield return "screen";
                    // This is the paid route's buy button, which asks for 80 Shadow the account
                    // lacks.
                    yield return "click Te faltan 80";
                    yield return "wait 2";
                    // Refreshing shows whether any Shadow arrived, and the assertions below expect
                    // none.
                    yield return "click Actualizar";
                    yield return "wait 5";
                    yield return "screen";
                }

                // The season name and pass theme come from the same month number the game uses, so
                // the expected text follows whatever month the test runs in.
                string season = League.SeasonName(ThisSeason).ToUpper(), theme = SeasonPass.Themes[SeasonPass.Theme(ThisSeason)];
                Shows(run.Screen(0), "TEMPORADA " + season + "   División Bronce   495 pts");
                Shows(run.Screen(1), "Pase de temporada · nivel 1: 350 cr.");
                List<string> pass = run.Screen(2);
                Shows(pass, "PASE DE TEMPORADA · " + season + " · TEMA " + theme.ToUpper() + "   Nivel 1/30 · 505 puntos de liga");
                // The tick marks the free level-1 reward (350 cr) as collected, while level 2 (400
                // cr) is listed but not ticked.
                Assert.Contains("[label] ✔ Gratis: 350 cr", pass);
                Assert.Contains("[label] Gratis: 400 cr", pass);
                // The paid route's first level is reached but not owned: no tick.
                Assert.Contains("[label] Pago: pintura " + theme, pass);
                Assert.Contains("[button] Te faltan 80 · Comprar", pass);
                // Its button only sends the player to buy Shadow, which no one sells here.
                Assert.Contains("open: https://mecabestias.studio.example/comprar?shadow=80", run.Output);
                List<string> after = run.Screen(3);
                Assert.Contains("[label] 0 Shadow", after);
                Assert.Contains("[button] Te faltan 80 · Comprar", after);
                PlayerProfile saved = Saved(run);
                // One free level collected, no paid level, and the points stay at 505.
                Assert.Equal((505, 1, 0), (saved.seasonPoints, saved.passFree, saved.passPaid));
                Assert.DoesNotContain(saved.shopOwned, id => id.StartsWith("pase_"));
                Assert.Empty(saved.passItems);
                // The server side agrees: no Shadow and no purchases on the account.
                Assert.Equal(0, studio.Account.Shadow);
                Assert.Empty(studio.Account.Compras);
            }
        }

        [Fact]
        public void PhotoModeEntersTakesAPhotoAndLeavesWithP()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                SaveProfile(run);
                // Continue is followed by a fixed list: P enters photo mode, E takes a photo, and
                // P leaves.
                run.Play(Continue().Concat(new[]
                {
                    "screen", "key P", "wait 2", "screen", "key E", "wait 3", "screen", "key P", "wait 2", "screen"
                }));

                Shows(run.Screen(0), "HISTORIA  Esquirlas");
                List<string> photo = run.Screen(1);
                Shows(photo, "MODO FOTO   WASD mover · ratón mirar");
                Assert.Contains("[button] FOTO", photo);
                // The game's panels give the picture the whole screen.
                DoesNotShow(photo, "HISTORIA");
                DoesNotShow(photo, "Créditos");
                // Photos are written under the run's data directory in "Fotos", named with the
                // "MecaBestias_" prefix.
                string[] files = Directory.GetFiles(Path.Combine(run.DataDir, "Fotos"), "MecaBestias_*.png");
                // One press of E gives exactly one file.
                Assert.Single(files);
                // The first four bytes must match the PNG signature, so a real PNG was written and
                // not an empty or other file.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(files[0]).Take(4).ToArray());
                // The confirmation shows the full path of the saved file.
                Assert.Contains("[label] Foto guardada: " + files[0], run.Screen(2));
                List<string> back = run.Screen(3);
                DoesNotShow(back, "MODO FOTO");
                Shows(back, "HISTORIA  Esquirlas");
                // The save counts the photos taken.
                Assert.Equal(1, Saved(run).photos);
            }
        }

        [Fact]
        public void Act4FollowsAct3AndItsFirstStepIsHuntedInAZone()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // Némesis beaten (the last step of act 3 done), and 19 beasts already downed in
                // the hunt zones, which the first step of act 4 counts.
                SaveProfile(run, p => { p.storyStep = Story.Act3End - 1; p.huntKills = 19; });
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    // RewardFromCommander claims the act-3 reward. The keys that follow close the
                    // dialogue (E), call the beast (C) and board it (F).
                    foreach (string c in RewardFromCommander()) yield return c;
                    var gm = GameManager.Instance;
                    yield return "key E";
                    yield return "wait 2";
                    yield return "screen";
                    yield return "key C";
                    yield return "wait 10";
                    yield return "key F";
                    yield return "wait 5";
                    // The zone chosen is the one whose center is closest to the player, by squared
                    // distance.
                    HuntZones.Zone zone = HuntZones.Instance.Zones.OrderBy(z => (z.center - gm.PlayerPosition).sqrMagnitude).First();
                    foreach (string c in GoOut(zone.center, 30f, 1200)) yield return c;
                    // Fighting stops as soon as the profile's hunt kills reach 20, or after 1200
                    // frames.
                    for (int start = Time.frameCount; Time.frameCount - start < 1200 && gm.Profile.huntKills < 20;)
                    {
                        // Only living beasts of that zone's own pack count, since the step counts
                        // kills inside hunt zones.
                        BeastController t = zone.pack.Where(b => b != null && b.IsAlive).OrderBy(b => (b.transform.position - gm.PlayerPosition).sqrMagnitude).FirstOrDefault();
                        if (t == null) { yield return "wait 10"; continue; }
                        foreach (string c in Fight(t, 300)) yield return c;
                    }
                    foreach (string c in WaitFor("¡Misión cumplida: Esquirlas!", 5)) yield return c;
                }

                List<string> s = run.Screen(0);
                // The act-3 step's done text, then the new mission and its intro, all on one
                // screen.
                Shows(s, Story.Steps[Story.Act3End - 1].done);
                Shows(s, "Nueva misión: Esquirlas");
                Shows(s, Story.Steps[Story.Act3End].intro);
                // This line must not appear, so act 4 has content behind the gate.
                DoesNotShow(s, "llega en una próxima actualización");
                Shows(run.Screen(1), "HISTORIA  Esquirlas");
                Shows(run.Screen(1), "Derriba bestias dentro de zonas de caza (estandartes del mapa)   19 / 20");
                s = run.Screen(2);
                Shows(s, "¡Misión cumplida: Esquirlas! Vuelvo con la Comandante Vega por mi recompensa.");
                Shows(s, "Esquirlas");
                Shows(s, "¡Completada!");
                PlayerProfile p = Saved(run);
                // The step index stays at Act3End and is marked complete, waiting for the next
                // reward.
                Assert.Equal(Story.Act3End, p.storyStep);
                Assert.Equal("Esquirlas", p.story.title);
                Assert.True(p.story.complete);
                Assert.Equal(20, p.huntKills);
            }
        }

        /// <summary>
        /// A rail gun for each beast of the save: it reaches a region's beasts from the entrance, so
        /// the one shot comes over alone, away from its zone's alpha, which hits far harder.
        /// </summary>
        static void Rails(PlayerProfile p)
        {
            // Every beast in the save gets the same weapon, the party included.
            foreach (BeastData b in p.beasts) b.weaponId = "w_rail_3";
        }

        [Fact]
        public void EachRegionIsEnteredByItsPortalFoughtAndLeft()
        {
            // Each region type gets its own fresh run and save, so no region's kills or materials
            // carry over into the next.
            foreach (Type kind in new[] { typeof(RustCanyon), typeof(CableJungle), typeof(ToxicSwamp), typeof(StormPeaks), typeof(BrokenCore) })
            {
                using (var run = new GameRun())
                {
                    GameRun.SetPhase(6);
                    // With rail guns and a party of two, the one long shot is made from outside
                    // the alpha's reach.
                    SaveProfile(run, Rails, party: 2);
                    RegionInstance r = null;
                    BeastController t = null;
                    Vector3 portal = Vector3.zero, back = Vector3.zero;
                    bool inside = false;
                    int mats = -1;
                    run.Play(Script());
                    // The locals above are set inside this script, so the assertions can read them
                    // after Play returns.
                    IEnumerable<string> Script()
                    {
                        foreach (string c in Board()) yield return c;
                        var gm = GameManager.Instance;
                        // The region is a component on the GameManager, found by the type from the
                        // loop.
                        r = (RegionInstance)gm.GetComponent(kind);
                        // The portal's spot depends on the game's state (PortalSpotFor takes the
                        // GameManager). It is also kept for the distance check after leaving.
                        portal = r.PortalSpotFor(gm);
                        foreach (string c in GoOut(portal, 5f, 2400)) yield return c;
                        yield return "screen";
                        yield return "key E";
                        yield return "wait 2";
                        yield return "screen";
                        // An ordinary beast, the one nearest the entrance, shot from afar.
                        t = Nearest(b => b != r.Boss && !b.zoneAlpha);
                        // Q fires the rail gun from up to 250 away.
                        foreach (string c in Fight(t, 2400, "Q", reach: 250f)) yield return c;
                        yield return "wait 30";
                        // Region and materials are read inside the region, before the player walks
                        // back out.
                        inside = gm.Region == r;
                        mats = RegionMats.Get(gm.Profile, r.Index);
                        yield return "screen";
                        // The exit is 18 units south of the hub, which the HUD calls the center.
                        // The player stops within 4 of that spot.
                        foreach (string c in Go(r.Hub + new Vector3(0f, 0f, -18f), 4f, 1800)) yield return c;
                        yield return "screen";
                        yield return "key E";
                        yield return "wait 2";
                        yield return "screen";
                        // The position just after leaving, compared with the entry portal below.
                        back = gm.PlayerPosition;
                    }

                    string name = r.RegionName, mat = RegionMats.Name(r.Index);
                    // The portal prompt shows the region's level range.
                    Shows(run.Screen(0), "[E] Viajar a " + name + " (Nv " + r.MinLvl + "–" + r.MaxLvl + ")");
                    List<string> s = run.Screen(1);
                    // A region holds 21 enemies when entered with none of its alphas down.
                    Shows(s, name.ToUpper() + "   Nv " + r.MinLvl + "–" + r.MaxLvl + " · enemigos: 21 · ");
                    // Materials start at zero in a fresh save.
                    Shows(s, mat + ": 0 · portal de salida en el centro");
                    Shows(s, r.EnterLine);
                    Assert.True(inside);
                    Assert.False(t.IsAlive);
                    // Killing one ordinary beast must already pay at least one material.
                    Assert.True(mats > 0);
                    Shows(run.Screen(2), mat + ": " + mats + " · ");
                    Shows(run.Screen(3), "[E] Volver al mundo");
                    DoesNotShow(run.Screen(4), name.ToUpper());
                    // Back out beside the portal it went in by.
                    Vector3 d = back - portal;
                    d.y = 0f;
                    Assert.True(d.magnitude < 12f);
                    // The saved amount is at least the amount counted inside, since the save may
                    // hold more gathered after that.
                    Assert.True(Saved(run).regionMats[r.Index] >= mats);
                }
            }
        }

        // ============================ The rules they rest on ============================

        [Fact]
        public void ANewMonthPaysTheOldSeasonByItsDivisionAndThePassStartsOver()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // Last month ended in Oro, with eight levels of that month's pass paid.
                int last = ThisSeason - 1;
                // 4200 points ended in Oro, and eight free pass levels were collected that month.
                SaveProfile(run, p => { p.seasonId = last; p.seasonPoints = 4200; p.passSeason = last; p.passFree = 8; });
                run.Play(Continue().Concat(new[] { "screen" }).Concat(ToHangar()).Concat(new[]
                {
                    "click Arena y liga", "wait 2", "screen", "click Tienda Shadow", "wait 2", "click Pase y cápsulas", "wait 2", "screen"
                }));

                // The month is settled as soon as the game runs: the pilot says so on the radio.
                Shows(run.Screen(0), "Terminó la temporada " + League.SeasonName(last) + ": llegué a Oro. Premio: 2400 cr y 4 fragmentos.");
                List<string> s = run.Screen(1);
                // The new season starts in Bronce with zero points.
                Shows(s, "TEMPORADA " + League.SeasonName(ThisSeason).ToUpper() + "   División Bronce   0 pts");
                // The best division is kept across seasons, and the settled season counts as one
                // played.
                Shows(s, "Mejor división de todas tus temporadas: Oro · temporadas jugadas: 1");
                s = run.Screen(2);
                // The pass restarts at level 0, and no reward shows a tick.
                Shows(s, "Nivel 0/30 · 0 puntos de liga");
                DoesNotShow(s, "✔");
                PlayerProfile saved = Saved(run);
                // The new season id, zero points, a best division of 3 (stored for Oro here) and
                // one season played.
                Assert.Equal((ThisSeason, 0, 3, 1), (saved.seasonId, saved.seasonPoints, saved.seasonBest, saved.seasonsPlayed));
                // The pass's season moves to this month and its free progress goes back to zero.
                Assert.Equal((ThisSeason, 0), (saved.passSeason, saved.passFree));
            }
        }

        [Fact]
        public void ThePassRegionRewardComesFromTheTopOpenRegionOrIsFragments()
        {
            // Level 50 opens the canyon and the jungle; level 20 opens none.
            foreach (var (level, reward) in new[] { (50, "10 Cable vivo"), (20, "3 fragmentos") })
            {
                using (var run = new GameRun())
                {
                    GameRun.SetPhase(6);
                    // The pass's seventh level reached, its sixth already paid.
                    SaveProfile(run, p => { p.seasonId = ThisSeason; p.seasonPoints = 3500; p.passSeason = ThisSeason; p.passFree = 6; p.fragments = 0; }, level);
                    run.Play(Continue().Concat(ToHangar()).Concat(new[] { "click Tienda Shadow", "wait 2", "click Pase y cápsulas", "wait 2", "screen" }));

                    List<string> s = run.Screen();
                    // Opening the pass collects level 7 and shows it in the notice.
                    Shows(s, "Pase de temporada · nivel 7: " + reward + ".");
                    Assert.Contains("[label] ✔ Gratis: " + reward, s);
                    PlayerProfile saved = Saved(run);
                    Assert.Equal(7, saved.passFree);
                    // Region 1 is checked: it gets the 10 materials at level 50 and nothing at
                    // level 20.
                    Assert.Equal(level == 50 ? 10 : 0, RegionMats.Get(saved, 1));
                    // At level 20 no region is open, so 3 fragments are given instead of
                    // materials.
                    Assert.Equal(level == 50 ? 0 : 3, saved.fragments);
                }
            }
        }

        [Fact]
        public void PhotoModeStopsTheClockLeavesOnEscWithoutPausingAndStaysShutOnTheTitleAndInTheHangar()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                SaveProfile(run);
                float before = -1f, after = -1f;
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    // P is pressed on the title after a long wait: photo mode must not open there.
                    yield return "wait 120";
                    yield return "key P";
                    yield return "wait 2";
                    yield return "screen";
                    foreach (string c in Continue()) yield return c;
                    yield return "screen";
                    yield return "key P";
                    yield return "wait 2";
                    // Time.time is sampled at the start and end of two seconds in photo mode.
                    before = Time.time;
                    // Two seconds in photo mode: two minutes of the game's day.
                    yield return "wait 120";
                    after = Time.time;
                    // Escape must only leave photo mode, with no pause menu opening.
                    yield return "key Escape";
                    yield return "wait 2";
                    yield return "screen";
                    // 120 more frames in normal play, so the in-game clock moves on.
                    yield return "wait 120";
                    yield return "screen";
                    // P in the hangar must not open photo mode either.
                    foreach (string c in ToHangar()) yield return c;
                    yield return "key P";
                    yield return "wait 2";
                    yield return "screen";
                }

                List<string> title = run.Screen(0);
                Assert.Contains("[button] ►  Continuar", title);
                DoesNotShow(title, "MODO FOTO");
                // The world stood still: the game's clock neither.
                Assert.Equal(before, after);
                // The clock shows 09:00 both before photo mode and after leaving it, so the day
                // did not advance while it was on.
                Assert.Contains("[label] 09:00", run.Screen(1));
                List<string> s = run.Screen(2);
                Assert.Contains("[label] 09:00", s);
                DoesNotShow(s, "MODO FOTO");
                // Esc only left photo mode: no pause menu.
                DoesNotShow(s, "OPCIONES");
                Shows(s, "HISTORIA  Esquirlas");
                // Out of it, the day goes on.
                Assert.Contains(run.Screen(3), l => l.StartsWith("[label] 09:0") && l != "[label] 09:00");
                s = run.Screen(4);
                Assert.Contains("[label] HANGAR", s);
                DoesNotShow(s, "MODO FOTO");
                // No photo was taken, so the count stays at zero.
                Assert.Equal(0, Saved(run).photos);
            }
        }

        [Fact]
        public void AfterTheFourthActTheStoryIsComplete()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // Three Heraldos down: the last step of act 4 done.
                SaveProfile(run, p =>
                {
                    // One step before Act4End, with three world bosses down to finish that step.
                    p.storyStep = Story.Act4End - 1; p.worldBosses = 3;
                });
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in RewardFromCommander()) yield return c;
                    yield return "key E";
                    // The achievement notice is awaited after closing the dialogue with E.
                    foreach (string c in WaitFor("Silencio en las tierras", 10)) yield return c;
                }
                List<string> s = run.Screen(0);
                Shows(s, Story.Steps[Story.Act4End - 1].done);
                // The closing text replaces any new mission, since act 4 is the last act.
                Shows(s, "Has completado los cuatro actos de la historia. ¡Gracias por jugar!");
                DoesNotShow(s, "Nueva misión");
                s = run.Screen(1);
                // With no story step left, the story tracker panel is gone.
                DoesNotShow(s, "HISTORIA");
                Shows(s, "¡LOGRO! Silencio en las tierras");
                PlayerProfile p = Saved(run);
                Assert.Equal(Story.Act4End, p.storyStep);
                // No story is in progress after the last act.
                Assert.False(p.storyStarted);
                Assert.Contains("acto4", p.achievements);
            }
        }

        [Fact]
        public void ARegionStaysShutUntilABeastReachesItsLevel()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // One level short of the jungle's 45.
                SaveProfile(run, level: 44);
                bool inside = true;
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    var gm = GameManager.Instance;
                    var r = gm.GetComponent<CableJungle>();
                    foreach (string c in GoOut(r.PortalSpotFor(gm), 5f, 1800)) yield return c;
                    yield return "key E";
                    yield return "wait 2";
                    yield return "screen";
                    // Active is read right after E, so it is false if the portal refused entry.
                    inside = r.Active;
                }

                Assert.False(inside);
                List<string> s = run.Screen();
                Shows(s, "Selva de Cables: se abre cuando una de tus bestias llega al nivel 45");
                // The upper-case region title (its HUD inside) must not appear.
                DoesNotShow(s, "SELVA DE CABLES");
            }
        }

        [Fact]
        public void ToxicWaterCorrodesAndABeastDownedInARegionSendsThePilotBack()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // Back from a hard fight: a quarter of its life left.
                SaveProfile(run, p => p.beasts[0].hpFraction = 0.25f);
                bool outside = false;
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    var gm = GameManager.Instance;
                    var r = gm.GetComponent<ToxicSwamp>();
                    foreach (string c in GoOut(r.PortalSpotFor(gm), 5f, 2400)) yield return c;
                    yield return "key E";
                    yield return "wait 2";
                    // Into the nearest pool, and it stays in it.
                    Vector3 pool = r.Pools.Select(pl => r.Hub + new Vector3(pl.x, 0f, pl.y)).OrderBy(c => (c - gm.PlayerPosition).sqrMagnitude).First();
                    foreach (string c in Go(pool, 2f, 1800)) yield return c;
                    foreach (string c in WaitFor("El agua verde corroe", 10)) yield return c;
                    // Waits in 30-frame steps, up to 1800 frames, until the downed beast takes the
                    // player out of the region.
                    for (int f = 0; f < 1800 && gm.InRegion; f += 30) yield return "wait 30";
                    outside = !gm.InRegion;
                    yield return "screen";
                }

                List<string> s = run.Screen(0);
                Shows(s, "PANTANO TÓXICO");
                Shows(s, "El agua verde corroe a tu bestia: sal del charco.");
                Assert.True(outside);
                s = run.Screen(1);
                DoesNotShow(s, "PANTANO TÓXICO");
                Shows(s, "Volví de Pantano Tóxico... necesito reparar a mi bestia.");
                // The beast's fall is announced with its name.
                Shows(s, "¡COLOSO Ω CAYÓ!");
                // The pilot is set down by the hangar's terminal.
                Shows(s, "[E] Abrir el hangar");
                // The beast is saved with zero health, so it needs repair.
                Assert.Equal(0f, Saved(run).beasts[0].hpFraction);
            }
        }

        [Fact]
        public void AnAlphaPaysAndStaysDownWhenTheRegionIsEnteredAgain()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // The rail guns reach the alpha from range, and the party of two goes along.
                SaveProfile(run, Rails, party: 2);
                BeastController alpha = null;
                int zone = -1;
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    var gm = GameManager.Instance;
                    var r = gm.GetComponent<RustCanyon>();
                    Vector3 portal = r.PortalSpotFor(gm);
                    foreach (string c in GoOut(portal, 5f, 2400)) yield return c;
                    yield return "key E";
                    yield return "wait 2";
                    alpha = Nearest(b => b.zoneAlpha);
                    // The alpha's name gives its zone index: the one ending in 0 is zone 0, any
                    // other is zone 1.
                    zone = alpha.name == "AlfaCanonDeOxido0" ? 0 : 1;
                    foreach (string c in Fight(alpha, 2400, "Q", reach: 250f)) yield return c;
                    // The kill's reward notice is marked "(Alfa)", which the script waits for
                    // before leaving.
                    foreach (string c in WaitFor("(Alfa)", 10)) yield return c;
                    foreach (string c in Go(r.Hub + new Vector3(0f, 0f, -18f), 4f, 1800)) yield return c;
                    yield return "key E";
                    yield return "wait 2";
                    // The player walks back to the same entry portal and enters again, to see the
                    // alpha stay down.
                    foreach (string c in Go(portal, 5f, 600)) yield return c;
                    yield return "key E";
                    yield return "wait 2";
                    yield return "screen";
                }

                Assert.False(alpha.IsAlive);
                Shows(run.Screen(0), "+10 Chatarra oxidada (Alfa)");
                // In again, its zone has its nine beasts but no alpha: one enemy fewer.
                Shows(run.Screen(1), "CAÑÓN DE ÓXIDO   Nv 30–45 · enemigos: 20 · ");
                // Ten minutes of the game's clock, saved.
                PlayerProfile p = Saved(run);
                // The cooldown is stored under "alfa_canon" plus the zone index and ends 10
                // minutes after the saved clock. 10 minutes is 600 s × 10,000,000 ticks per
                // second, so 6,000,000,000 ticks after Clock in UTC.
                Assert.Equal(Clock.ToUniversalTime().Ticks + TimeSpan.FromMinutes(10).Ticks, p.cdUntil[p.cdKey.IndexOf("alfa_canon" + zone)]);
            }
        }
    }
}
