/*
 * These tests play through the places and systems of phase 4: act 3 and Varkos, the weekly league,
 * camp raids, the trophy plaza, sky nests, lake treasures and the sky archipelago. Each test
 * writes a late-game save with SaveProfile, adjusting it through a callback, then plays a local
 * iterator script through run.Play. The script reaches the place with the player helpers, reads
 * game state between commands into the test's locals, and takes screens. After Play, assertions
 * read the screens by index and the saved profile. Cooldown writes the same paired key and
 * end-time lists the game saves, so a test can start with a guardian or nest already on cooldown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static MecaBestias.Tests.PlayerSteps;

namespace MecaBestias.Tests
{
    /// <summary>
    /// Phase 4 behind the demo gate: act 3 and Varkos, the weekly league, raids on the camps, the
    /// trophy plaza, sky nests, lake treasures and the sky archipelago. Each test sets the phase
    /// itself, then plays through the player.
    /// </summary>
    public class Phase4Tests
    {
        // ============================ The saved game ============================

        /// <summary>
        /// Writes the save the game continues from. The places of phase 4 are fought against
        /// level-30 beasts and a boss of some 50 000 hp, so the profile holds what long play gives: act 2
        /// done and an awakened beast of level 100 with top parts and homing missiles.
        /// </summary>
        static void SaveProfile(GameRun run, Action<PlayerProfile> set = null, string species = "coloso", int party = 0)
        {
            // The save starts with act 2 done and tutorials off, in the current save format.
            var p = new PlayerProfile { version = GameVersion.SaveFormat, storyStep = Story.Act2End, tutorialsOff = true };
            AddTopBeasts(p, species, 100, party);
            // The callback runs after the beasts are added and before the save is written, so it
            // can override the story step or reach any part of the profile.
            set?.Invoke(p);
            Save(run, p);
        }

        // ============================ The player's hands ============================

        /// <summary>Continues, boards, rides to the sky portal by the town's centre, E and looks.</summary>
        static IEnumerable<string> BoardToTheSkyPortal()
        {
            // The portal stands 16 units east and 30 north of the town centre, the same offset the
            // archipelago test uses.
            foreach (string c in Board()) yield return c;
            foreach (string c in Go(GameManager.Instance.World.townCenter + new Vector3(16f, 0f, 30f), 5f, 600)) yield return c;
            yield return "key E";
            yield return "wait 2";
            yield return "screen";
        }

        /// <summary>Fights the wild beasts that `which` picks, nearest first, while `until` is false.</summary>
        static IEnumerable<string> FightAll(Func<BeastController, bool> which, Func<bool> until, int maxFrames, string key = null)
        {
            // The frame count is taken when enumeration starts, not when FightAll is called, so
            // maxFrames bounds the time the fighting itself takes.
            var gm = GameManager.Instance;
            int start = Time.frameCount;
            while (!until() && gm.Deployed != null && Time.frameCount - start < maxFrames)
            {
                // No target yet: the loop waits 10 and looks again, still under the same three
                // stop conditions.
                BeastController t = Nearest(which);
                if (t == null) { yield return "wait 10"; continue; }
                foreach (string c in Fight(t, 600, key)) yield return c;
            }
        }

        // ============================ Each job ============================

        [Fact]
        public void Act3FollowsAct2AtTheCommander()
        {
            using (var run = new GameRun())
            {
                // Here the phase is set inside the using, after the run is made but before its
                // save is written and played.
                GameRun.SetPhase(4);
                // The last step of act 2 (three titans) done, and the Clan Ámbar already knows the
                // pilot, which is what the first step of act 3 asks.
                SaveProfile(run, p => { p.storyStep = Story.Act2End - 1; p.titansKilled = 3; CampSystem.State(p, 0).rep = 150; });
                // Script is a local function declared below; it can be used here, and its body
                // only runs while Play enumerates it.
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in RewardFromCommander()) yield return c;
                    yield return "key E";
                    yield return "wait 2";
                    yield return "key E";
                    yield return "wait 2";
                    // The two E presses and the click hand in the first step of act 3, whose
                    // reward is read from screen 1.
                    yield return "click Recibir recompensa";
                    yield return "wait 2";
                    yield return "screen";
                }

                // The story's texts are made once a process, in the language of that moment.
                StoryDef first = Story.Steps[Story.Act2End], second = Story.Steps[Story.Act2End + 1];
                List<string> s = run.Screen(0);
                Shows(s, Story.Steps[Story.Act2End - 1].done);
                Shows(s, "Nueva misión: " + first.title);
                s = run.Screen(1);
                Shows(s, first.done);
                Shows(s, "Recompensa: +2000 créditos, +3 fragmentos");
                Shows(s, "Nueva misión: " + second.title);
                PlayerProfile p = Saved(run);
                // From Act2End - 1, two handed-in steps bring the story to Act2End + 1.
                Assert.Equal(Story.Act2End + 1, p.storyStep);
                Assert.Equal(second.title, p.story.title);
            }
        }

        [Fact]
        public void VarkosComesAtTheCraterAndFalls()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                // One step short of the end of act 3, with a party of two beasts.
                SaveProfile(run, p => p.storyStep = Story.Act3End - 1, party: 2);
                int coresBefore = 0;
                bool felled = false;
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    var gm = GameManager.Instance;
                    foreach (string c in GoOut(gm.World.crater, 100f, 1200)) yield return c;
                    yield return "wait 5";
                    yield return "screen";
                    BeastController boss = gm.Villain.Boss;
                    // With no boss there the script ends early, leaving felled false so the test
                    // fails.
                    if (boss == null) yield break;
                    // Cores are read right before the fight, so the saved count minus this is what
                    // Varkos gave.
                    coresBefore = gm.Profile.ancientCores;
                    // R: the overdrive; Q, once a second: the Coloso's shield.
                    yield return "key R";
                    // Fight is given 3000 and presses Q as it goes.
                    foreach (string c in Fight(boss, 3000, "Q")) yield return c;
                    felled = !boss.IsAlive;
                    yield return "wait 30";
                    yield return "screen";
                    // Screen 1 comes from the 30 wait above; WaitFor produces screen 2 with the
                    // defeat line.
                    foreach (string c in WaitFor("han caído", 30)) yield return c;
                }

                List<string> s = run.Screen(0);
                Shows(s, "Varkos aparece pilotando a Némesis");
                Shows(s, "VARKOS · NÉMESIS   fase 1/3");
                Assert.True(felled);
                s = run.Screen(1);
                DoesNotShow(s, "VARKOS · NÉMESIS");
                Shows(s, "¡Misión cumplida: " + Story.Steps[Story.Act3End - 1].title + "!");
                Shows(run.Screen(2), "¡Varkos y Némesis han caído!");
                PlayerProfile p = Saved(run);
                Assert.True(p.villainDefeated);
                Assert.True(p.story.complete);
                Assert.True(p.ancientCores >= coresBefore + 2);
            }
        }

        [Fact]
        public void LeaguePaysTheWeekThatEndedAndShowsTheTable()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                // Last week's points: more than any rival's target, so first place.
                SaveProfile(run, p => { p.clockSeen = MidWeek.Ticks; p.leagueWeek = Week - 1; p.leaguePoints = 5000; });
                int credits = 0;
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Continue()) yield return c;
                    var gm = GameManager.Instance;
                    // Credits are read after loading, once the prize has been paid.
                    credits = gm.Profile.credits;
                    yield return "screen";
                    foreach (string c in Go(gm.World.terminalPos, 2.5f, 600)) yield return c;
                    yield return "key E";
                    yield return "wait 2";
                    yield return "click Arena y liga";
                    yield return "wait 2";
                    yield return "screen";
                }

                Shows(run.Screen(0), "Resultado de la liga semanal: quedé en el puesto 1. Premio: 2400 créditos");
                List<string> s = run.Screen(1);
                Shows(s, "LIGA SEMANAL DE PILOTOS");
                // The new week starts the player at 0 points, sixth on the table.
                Shows(s, "6. Tú   0 pts");
                Shows(s, "Ligas ganadas: 1");
                PlayerProfile p = Saved(run);
                Assert.Equal(1, p.leagueWins);
                Assert.Equal(Week, p.leagueWeek);
                Assert.Equal(0, p.leaguePoints);
                Assert.Single(p.forged);
                // The profile began with 700 credits, so the first prize must be on top of them.
                Assert.True(credits >= 700 + League.PrizeCredits[0]);
            }
        }

        [Fact]
        public void CampRaidIsBeatenOffInThreeWaves()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                // Camp 2 is marked found before the raid is called.
                SaveProfile(run, p => CampSystem.State(p, 2).discovered = true);
                bool over = false;
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    var gm = GameManager.Instance;
                    // The first raid comes 8 minutes in; F4, the editor's test key, calls it now.
                    GameManager.DebugKeys = true;
                    yield return "key F4";
                    yield return "wait 2";
                    yield return "screen";
                    Vector3 camp = gm.World.camps[2];
                    foreach (string c in GoOut(camp, 120f, 1200)) yield return c;
                    // Only beasts in raider mode are fought, until the defense closes or 6000
                    // frames pass, pressing Q.
                    foreach (string c in FightAll(b => b.GetComponent<WildBeastAI>().raiderMode, () => !gm.Defense.Active, 6000, "Q"))
                        yield return c;
                    over = !gm.Defense.Active;
                    foreach (string c in WaitFor("a salvo", 30)) yield return c;
                }

                List<string> s = run.Screen(0);
                // Names made once a process, in the language of that moment.
                string faction = CampSystem.Factions[2], campName = CampSystem.CampNames[2];
                Shows(s, "¡Radio de " + faction + ": nos atacan! El " + campName + " está a");
                // Right after F4 the banner shows the first wave coming in 180 s.
                Shows(s, "DEFENSA  " + campName + "   llega en 180 s");
                Assert.True(over);
                Shows(run.Screen(1), "¡" + campName + " a salvo! +120 de reputación");
                PlayerProfile p = Saved(run);
                Assert.Equal(1, p.campDefenses);
                Assert.Equal(120, CampSystem.State(p, 2).rep);
                // The defense also adds 150 league points.
                Assert.Equal(150, p.leaguePoints);
            }
        }

        [Fact]
        public void TrophyPlazaShowsFeatsAndTheBeastOnShow()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                // Act 3 done, three titans, Varkos fallen and one league won: the feats the plaza
                // should list.
                SaveProfile(run, p => { p.storyStep = Story.Act3End; p.titansKilled = 3; p.villainDefeated = true; p.leagueWins = 1; });
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Continue()) yield return c;
                    var gm = GameManager.Instance;
                    Vector3 plaza = gm.World.townCenter + new Vector3(-14f, 0f, 32f);
                    // The pilot faces the plaza before screen 0, taken with no beast on show yet.
                    yield return Face(plaza);
                    yield return "wait 2";
                    yield return "screen";
                    foreach (string c in Go(gm.World.terminalPos, 2.5f, 600)) yield return c;
                    yield return "key E";
                    yield return "wait 2";
                    yield return "click Garaje";
                    yield return "wait 2";
                    // Garage → "Exhibir en la plaza" puts the first beast on show; E closes the
                    // terminal.
                    yield return "click Exhibir en la plaza";
                    yield return "wait 2";
                    yield return "key E";
                    yield return Face(plaza);
                    // The plaza looks at what changed every 3 s.
                    yield return "wait 190";
                    yield return "screen";
                }

                List<string> s = run.Screen(0);
                Shows(s, "Guardián Gris");
                Shows(s, "Titanes derribados: 3");
                Shows(s, "Núcleo de Némesis");
                Shows(s, "Copas de liga: 1");
                // 3 guardians + 3 titans + 5 for Varkos + 2 a league cup.
                Shows(s, "PLAZA DE TROFEOS · Prestigio 13");
                // The statue's own label: the beast's name alone.
                PlayerProfile p = Saved(run);
                string statue = "[label] " + p.beasts[0].DisplayName;
                // The beast's name alone is not on screen 0 and is on screen 1, after it was put
                // on show.
                Assert.DoesNotContain(statue, s);
                Assert.Contains(statue, run.Screen(1));
                Assert.Equal("b0", p.displayBeastUid);
            }
        }

        [Fact]
        public void WalkingIntoASkyNestCollectsIt()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                SaveProfile(run);
                int credits = 0, nest = -1;
                bool readyBefore = false, readyAfter = true;
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    var gm = GameManager.Instance;
                    credits = gm.Profile.credits;
                    IList<Vector3> spots = gm.Nests.Spots;
                    // The nest nearest the pilot is picked by squared distance.
                    nest = Enumerable.Range(0, spots.Count).OrderBy(i => (spots[i] - gm.PlayerPosition).sqrMagnitude).First();
                    readyBefore = gm.Nests.Ready(nest);
                    foreach (string c in GoOut(spots[nest], 2f, 1500)) yield return c;
                    yield return "wait 2";
                    readyAfter = gm.Nests.Ready(nest);
                    yield return "screen";
                }

                Assert.True(readyBefore);
                Assert.False(readyAfter);
                Shows(run.Screen(), "¡Un Nido del cielo! +200 cr, 1 fragmento, 1 de cada material. Se rellena en 30 min.");
                PlayerProfile p = Saved(run);
                Assert.Equal(1, p.nestsLooted);
                // One of each of the three materials.
                Assert.Equal(new[] { 1, 1, 1 }, p.mats);
                Assert.True(p.credits >= credits + 200);
                // Collecting saves a cooldown under the nest's key.
                Assert.Contains("nido" + nest, p.cdKey);
            }
        }

        [Fact]
        public void AnAmphibianReachesTheLakeTreasure()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                // A marea, an amphibian, is put in the hangar instead of a coloso.
                SaveProfile(run, null, "marea");
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    var gm = GameManager.Instance;
                    foreach (string c in GoOut(gm.Lakes.Spots[0], 2f, 2000)) yield return c;
                    yield return "wait 2";
                    yield return "screen";
                }

                Shows(run.Screen(), "¡Tesoro del lago! +280 cr, 1 fragmento, 30 chatarra. Se rellena en 30 min.");
                PlayerProfile p = Saved(run);
                Assert.Equal(1, p.lakeTreasures);
                // The treasure's cooldown is saved under its index.
                Assert.Contains("tesoro0", p.cdKey);
            }
        }

        [Fact]
        public void SkyArchipelagoByItsPortalFightAndBack()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                // A party of two fights along with the pilot.
                SaveProfile(run, party: 2);
                bool entered = false, felled = false, back = false;
                int kills = 0, killsBack = 0;
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    var gm = GameManager.Instance;
                    Vector3 portal = gm.World.townCenter + new Vector3(16f, 0f, 30f);
                    foreach (string c in Go(portal, 5f, 600)) yield return c;
                    yield return "screen";
                    yield return "key E";
                    yield return "wait 2";
                    yield return "screen";
                    entered = gm.InSky;
                    if (!entered) yield break;
                    // The target is the nearest live beast that is not the boss.
                    BeastController t = gm.Spawner.All().Where(b => b.IsAlive && !b.IsBoss)
                        .OrderBy(b => (b.transform.position - gm.PlayerPosition).sqrMagnitude).First();
                    // They come to the pilot: out on the bridges a beast falls into the void.
                    foreach (string c in Fight(t, 1200, "Q", float.PositiveInfinity)) yield return c;
                    felled = !t.IsAlive;
                    kills = gm.Profile.kills;
                    yield return "screen";
                    foreach (string c in Go(gm.Sky.Hub + new Vector3(0f, 0f, -18f), 4f, 600)) yield return c;
                    yield return "screen";
                    yield return "key E";
                    yield return "wait 2";
                    yield return "screen";
                    // Back means out of the sky and within 12 units of the portal on the flat.
                    Vector3 d = gm.PlayerPosition - portal;
                    d.y = 0f;
                    back = !gm.InSky && d.magnitude < 12f;
                    killsBack = gm.Profile.kills;
                }

                Shows(run.Screen(0), "[E] Viajar al Archipiélago Celeste (Nv 22+)");
                Assert.True(entered);
                List<string> s = run.Screen(1);
                Shows(s, "ARCHIPIÉLAGO CELESTE   enemigos: 19 · Guardián Celeste activo");
                Shows(s, "El Archipiélago Celeste... islas flotando sobre las nubes.");
                Assert.True(felled);
                s = run.Screen(2);
                // The party fights too: each kill is one enemy fewer on the banner.
                Shows(s, "ARCHIPIÉLAGO CELESTE   enemigos: " + (19 - kills));
                Shows(s, "Derribos " + kills);
                Shows(run.Screen(3), "[E] Volver al pueblo");
                Assert.True(back);
                s = run.Screen(4);
                DoesNotShow(s, "ARCHIPIÉLAGO CELESTE");
                DoesNotShow(s, "Volví al pueblo desde el Archipiélago");
                Assert.True(kills >= 1);
                // The saved kills match the count read after returning, so the trip back adds
                // none.
                Assert.Equal(killsBack, Saved(run).kills);
            }
        }

        // ============================ The rules they rest on ============================

        /// <summary>A cooldown as the game saves it: its key and its end in UTC ticks.</summary>
        static void Cooldown(PlayerProfile p, string key, int minutes)
        {
            // The key and its end time are added at the same index; the end is now plus the
            // minutes, in UTC ticks.
            p.cdKey.Add(key);
            p.cdUntil.Add(DateTime.UtcNow.AddMinutes(minutes).Ticks);
        }

        [Fact]
        public void InPhase4TheStoryEndsWithAct3()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                // Varkos is already beaten, so the last step of act 3 can be handed in.
                SaveProfile(run, p => { p.storyStep = Story.Act3End - 1; p.villainDefeated = true; });
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in RewardFromCommander()) yield return c;
                    var gm = GameManager.Instance;
                }

                List<string> s = run.Screen();
                Shows(s, Story.Steps[Story.Act3End - 1].done);
                Shows(s, "Fin del Acto 3. El Acto 4 llega en una próxima actualización.");
                DoesNotShow(s, "Nueva misión");
                PlayerProfile p = Saved(run);
                Assert.Equal(Story.Act3End, p.storyStep);
                // No new step is started after the last one.
                Assert.False(p.storyStarted);
            }
        }

        [Fact]
        public void SkyPortalStaysShutUntilAct2Ends()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                // One step short of the end of act 2, the portal must stay shut.
                SaveProfile(run, p => p.storyStep = Story.Act2End - 1);
                // It starts true, so the test fails unless the script reads the real value.
                bool inSky = true;
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in BoardToTheSkyPortal()) yield return c;
                    var gm = GameManager.Instance;
                    inSky = gm.InSky;
                }

                Assert.False(inSky);
                List<string> s = run.Screen();
                Shows(s, "Portal celeste: se abre al terminar el Acto 2 de la historia");
                DoesNotShow(s, "ARCHIPIÉLAGO CELESTE");
            }
        }

        [Fact]
        public void SkyGuardianKeepsItsCooldownAndTheVoidSendsBackToTheHub()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                // The guardian fell ten minutes ago in an earlier session (it comes back after 20).
                SaveProfile(run, p => Cooldown(p, "guardian", 10));
                float fromHub = 99f;
                bool fell = false;
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in BoardToTheSkyPortal()) yield return c;
                    var gm = GameManager.Instance;
                    // Off the central island between two bridges (they leave it every 60 degrees).
                    Vector3 off = gm.Sky.Hub + new Vector3(Mathf.Sin(30f * Mathf.Deg2Rad), 0f, Mathf.Cos(30f * Mathf.Deg2Rad)) * 60f;
                    // The point 60 units from the hub at 30 degrees, about (30, 0, 52), lies off
                    // the island between two bridges.
                    yield return Face(off);
                    yield return "hold W";
                    // W is held for up to 300 frames, until the pilot is more than 5 units below
                    // the floor.
                    for (int f = 0; f < 300 && gm.PlayerPosition.y > gm.Sky.FloorY - 5f; f += 5)
                    {
                        yield return Face(off);
                        yield return "wait 5";
                    }
                    yield return "release W";
                    fell = gm.PlayerPosition.y < gm.Sky.FloorY - 5f;
                    // Then up to 400 frames are allowed for the pilot to be back above the floor.
                    for (int f = 0; f < 400 && gm.PlayerPosition.y < gm.Sky.FloorY - 5f; f += 10) yield return "wait 10";
                    fromHub = (gm.PlayerPosition - gm.Sky.Hub).magnitude;
                    foreach (string c in WaitFor("Caíste al vacío", 10)) yield return c;
                }

                List<string> s = run.Screen(0);
                // Without the guardian the banner counts 18 enemies, one fewer than the 19 shown
                // with it.
                Shows(s, "ARCHIPIÉLAGO CELESTE   enemigos: 18 · portal de salida");
                DoesNotShow(s, "Guardián Celeste activo");
                Assert.True(fell);
                Assert.True(fromHub < 8f);
                Shows(run.Screen(1), "¡Caíste al vacío! Volviste a la isla central (−15% de vida).");
            }
        }

        [Fact]
        public void ANestOnCooldownFromTheSaveIsNotCollected()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                // All six looted a while ago: each refills 30 minutes after.
                SaveProfile(run, p => { for (int i = 0; i < SkyNests.Count; i++) Cooldown(p, "nido" + i, 20); });
                bool ready = true, there = false;
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    var gm = GameManager.Instance;
                    IList<Vector3> spots = gm.Nests.Spots;
                    int nest = Enumerable.Range(0, spots.Count).OrderBy(i => (spots[i] - gm.PlayerPosition).sqrMagnitude).First();
                    ready = gm.Nests.Ready(nest);
                    foreach (string c in GoOut(spots[nest], 2f, 1500)) yield return c;
                    // The nest's reach: 7 m, half the height counting.
                    Vector3 d = gm.PlayerPosition - spots[nest];
                    // Halving the height difference matches the nest's reach: 2 units away and 6
                    // above gives (2, 3, 0), about 3.6, within 7.
                    d.y *= 0.5f;
                    // Being within reach shows that no toast came because of the cooldown, not
                    // because of distance.
                    there = d.magnitude < 7f;
                    yield return "wait 30";
                    yield return "screen";
                }

                Assert.False(ready);
                Assert.True(there);
                DoesNotShow(run.Screen(), "Nido del cielo");
                Assert.Equal(0, Saved(run).nestsLooted);
            }
        }

        [Fact]
        public void TheLakeTreasureWantsABeastThatSwims()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                // The default coloso does not swim.
                SaveProfile(run);
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    var gm = GameManager.Instance;
                    foreach (string c in GoOut(gm.Lakes.Spots[0], 2f, 2000)) yield return c;
                    foreach (string c in WaitFor("necesitas una bestia anfibia", 5)) yield return c;
                }

                List<string> s = run.Screen();
                Shows(s, "Este tesoro flota en lo profundo: necesitas una bestia anfibia (Marea) nadando para alcanzarlo.");
                DoesNotShow(s, "Tesoro del lago");
                Assert.Equal(0, Saved(run).lakeTreasures);
            }
        }

        [Fact]
        public void ALeagueWeekWithoutPointsPaysNothing()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                // Last week ended with 0 points.
                SaveProfile(run, p => { p.clockSeen = MidWeek.Ticks; p.leagueWeek = Week - 1; p.leaguePoints = 0; });
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Continue()) yield return c;
                    yield return "screen";
                }

                DoesNotShow(run.Screen(), "Resultado de la liga semanal");
                PlayerProfile p = Saved(run);
                // The week moves on without a result, a win or a forged entry.
                Assert.Equal(Week, p.leagueWeek);
                Assert.Equal(0, p.leagueWins);
                Assert.Empty(p.forged);
            }
        }
    }
}
