/*
 * Integration tests that play the game as a player would, through a `GameRun` that takes string
 * commands such as "key E", "click Criar", "wait 2" and "screen". Each test first picks the
 * feature phase with `GameRun.SetPhase`, then seeds the save with a prepared profile. It plays a
 * script and checks the screens captured at each "screen" command, in the order they were yielded,
 * against the profile saved at the end. The scripts are lazy iterators, so the code between their
 * yields runs exactly when the runner asks for the next command. That lets a script teleport the
 * beast, shift an egg's time or deal damage at a set point in the play. The helpers `Mount`,
 * `AtPortal`, `Go` and `Fight` stand in for long rides and fights, so a dungeon can be crossed in
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static MecaBestias.Tests.PlayerSteps;

namespace MecaBestias.Tests
{
    /// <summary>
    /// Breeding, act 2 of the story and the dungeon portals, behind the demo gate: each test sets
    /// the phase of its feature, then plays through the player.
    /// </summary>
    public class Phase2And3Tests
    {
        // ---------------- Breeding ----------------

        [Fact]
        public void TwoBeastsBreedAndTheEggHatchesIntoABeast()
        {
            // The phase is set before the run is built.
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Cria));
            using (var run = new GameRun())
            {
                // Two beasts of the breeding level (8+) take hours of hunting: the save has them.
                BeastData a = Beast("colmillo", 8), b = Beast("garra", 9);
                // Both parents are level 8 or higher, so the breeding page should offer Criar.
                Save(run, Profile(a, b));
                // Filled in by the callbacks that `Breed` invokes partway through the script;
                // because the iterator is lazy, they are set before any assertion below reads
                // them.
                PlayerProfile laid = null;
                int before = 0;
                // `before` is read just ahead of the click on Criar, and `laid` right after the
                // first screen that follows it, so the credit difference covers only the breeding.
                run.Play(Breed(() => before = GameManager.Instance.Profile.credits, () => laid = Saved(run)));

                // `Screen(0)` is the breeding page before anything is bred, with its cost on the
                // button.
                Assert.Contains("[button] Criar  (1500 cr + 5 fragmentos)", run.Screen(0));
                var egg = run.Screen(1);
                Assert.Contains("[label] INCUBADORA  1/2 huevos", egg);
                Assert.Contains("[button] (disabled) Incubando…", egg);
                // Only the prefix is matched: an hour of incubation, less the seconds already
                // waited, starts with 59 min.
                Assert.Contains(egg, l => l.StartsWith("[label] 59 min"));
                Assert.Single(laid.eggs);
                // The cost is exactly `Breeding.Credits`, the 1500 shown on the button.
                Assert.Equal(before - Breeding.Credits, laid.credits);
                // The parents rest four hours.
                Assert.All(laid.beasts, d => Assert.True(d.breedReadyTicks > DateTime.UtcNow.AddHours(3.9).Ticks));

                // This screen comes after the egg's start time was moved back by the full hatch
                // time.
                var ready = run.Screen(2);
                Assert.Contains("[label] ¡Listo para eclosionar!", ready);
                Assert.Contains("[button] Eclosionar", ready);
                var born = run.Screen(3);
                Assert.Contains("[label] INCUBADORA  0/2 huevos", born);
                Assert.Contains(born, l => l.StartsWith("[label] ¡Nació ") && l.Contains(" cría"));

                PlayerProfile p = Saved(run);
                Assert.Empty(p.eggs);
                Assert.Equal(1, p.hatched);
                // The child is the one beast whose uid matches neither parent. `Assert.Single`
                // fails if there are none or several.
                BeastData child = Assert.Single(p.beasts, d => d.uid != a.uid && d.uid != b.uid);
                Assert.Equal(1, child.level);
                Assert.True(child.tamed);
                // The child takes the species of one of its parents.
                Assert.Contains(child.speciesId, new[] { "colmillo", "garra" });
            }
        }

        /// <summary>
        /// Script for the breeding test: open the breeding page, breed, then age the egg and hatch
        /// it, with a screen after each stage. The two callbacks let the test read the live profile
        /// at exactly those moments.
        /// </summary>
        IEnumerable<string> Breed(Action beforeBreeding, Action afterBreeding)
        {
            foreach (string c in ToBreeding()) yield return c;
            yield return "screen";
            // This runs after the runner has taken the first "screen", so the credits are read
            // before the click.
            beforeBreeding();
            yield return "click Criar";
            yield return "wait 2";
            yield return "screen";
            afterBreeding();
            // The egg hatches in 60 real minutes: its laying time goes back by that much.
            foreach (EggState e in GameManager.Instance.Profile.eggs) e.startTicks -= Breeding.HatchTime.Ticks;
            yield return "wait 2";
            yield return "screen";
            yield return "click Eclosionar";
            yield return "wait 2";
            yield return "screen";
        }

        /// <summary>
        /// Checks both refusals on one page. Breeding needs two eligible beasts and only one
        /// qualifies. Hatching is due, but the garage is full.
        /// </summary>
        [Fact]
        public void BreedingWantsRestedBeastsOfLevelEightAndRoomForTheChild()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Cria));
            using (var run = new GameRun())
            {
                // A full garage (8 of 8): one beast under level 8, one resting from breeding,
                // one that could breed, and five more. An egg was laid 61 minutes ago and the
                // game was closed since: the incubation ran on.
                BeastData young = Beast("colmillo", 7), resting = Beast("garra", 8), ok = Beast("colmillo", 8);
                // Two hours of rest still to go, so this level-8 beast does not count. Only `ok`
                // qualifies, one short of the two needed.
                resting.breedReadyTicks = DateTime.UtcNow.AddHours(2).Ticks;
                var beasts = new List<BeastData> { ok, young, resting };
                // Five fillers bring the garage to 8 beasts, the full 8/8 the hatch refusal
                // reports.
                for (int i = 0; i < 5; i++) beasts.Add(Beast("colmillo", 1));
                PlayerProfile save = Profile(beasts.ToArray());
                // 61 minutes is one past the 60-minute hatch time, so the egg is ready as soon as
                // the page opens.
                save.eggs.Add(new EggState { speciesA = "colmillo", speciesB = "garra", parentNames = "A × B", startTicks = DateTime.UtcNow.AddMinutes(-61).Ticks });
                Save(run, save);
                // One screen of the page, then the attempt to hatch and a second screen with its
                // refusal.
                run.Play(ToBreeding().Concat(new[] { "screen", "click Eclosionar", "wait 2", "screen" }));

                var page = run.Screen(0);
                Assert.Contains("[label] INCUBADORA  1/2 huevos", page);
                Assert.Contains("[label] ¡Listo para eclosionar!", page);
                Assert.Contains("[label] Necesitas 2 bestias de nivel 8+ que no estén descansando ni de expedición.", page);
                // With fewer than two eligible beasts the Criar button is not shown at all.
                Assert.DoesNotContain(page, l => l.Contains("Criar"));
                Assert.Contains("[label] El garaje está lleno (8/8): haz sitio antes de eclosionar.", run.Screen(1));
                Assert.Contains("[button] Eclosionar", run.Screen(1));

                // Nothing has changed: the egg remains, the garage still holds 8 and nothing has
                // hatched.
                PlayerProfile p = Saved(run);
                Assert.Single(p.eggs);
                Assert.Equal(8, p.beasts.Count);
                Assert.Equal(0, p.hatched);
            }
        }

        /// <summary>Continue, walk to the hangar terminal, E, Pueblo → Cría.</summary>
        static IEnumerable<string> ToBreeding()
        {
            foreach (string c in Continue(30, 2)) yield return c;
            var gm = GameManager.Instance;
            // The target is a function, so the terminal's position is read again at every step of
            // the walk.
            foreach (string c in WalkTo(() => gm.World.terminalPos, 3f)) yield return c;
            // E at the terminal opens the menu that the next clicks go through.
            yield return "key E";
            yield return "wait 2";
            yield return "click Pueblo";
            yield return "wait 2";
            yield return "click Cría";
            yield return "wait 2";
        }

        // ---------------- Act 2 ----------------

        [Fact]
        public void AfterActOneTheNextMissionsAreOfferedAndTurnedIn()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Acto2));
            using (var run = new GameRun())
            {
                // Act 1 done up to its last report: the third guardian fell, the reward waits.
                Save(run, ActOneDone());
                // `ActTwo` hands in act 1, reaches the first act-2 objective and hands that in
                // too.
                run.Play(ActTwo());

                Assert.Contains("[button] Recibir recompensa", run.Screen(0));
                var first = run.Screen(1);
                // These are the rewards held in the mission from `ActOneDone`: 5000 credits, 5
                // fragments and 1 core.
                Assert.Contains(first, l => l.Contains("Recompensa: +5000 créditos, +5 fragmentos, +1 Núcleo Antiguo"));
                // `Story.Steps[11]` is the mission offered right after the act-1 reward.
                Assert.Contains(first, l => l.Contains("Nueva misión: " + Story.Steps[11].title));
                var there = run.Screen(2);
                Assert.Contains("[label] HISTORIA  " + Story.Steps[11].title, there);
                // This screen is taken after the beast was placed in the deep desert, where the
                // mission should report itself done.
                Assert.Contains(there, l => l.StartsWith("[label] ¡Misión cumplida: " + Story.Steps[11].title));
                var second = run.Screen(3);
                Assert.Contains(second, l => l.Contains("Recompensa: +800 créditos"));
                Assert.Contains(second, l => l.Contains("Nueva misión: " + Story.Steps[12].title));

                PlayerProfile p = Saved(run);
                // `storyStep` follows the index of the mission on offer: 12 once `Steps[12]` has
                // been given.
                Assert.Equal(12, p.storyStep);
                Assert.True(p.storyStarted);
                Assert.Equal(Story.Steps[12].title, p.story.title);
                // Only the first reward held a core; the second paid only credits.
                Assert.Equal(1, p.ancientCores);
            }
        }

        /// <summary>
        /// Script: take the act-1 reward and a screen, dismount the talk with E, call the beast
        /// with C and board it with F. It then teleports to a desert point, waits for the mission
        /// to notice and takes a screen. It teleports back to the commander and takes the second
        /// reward and a final screen.
        /// </summary>
        IEnumerable<string> ActTwo()
        {
            foreach (string c in Continue(30, 2)) yield return c;
            var gm = GameManager.Instance;
            foreach (string c in WalkTo(() => gm.Missions.CommanderPos, 3f)) yield return c;
            yield return "key E";
            yield return "wait 2";
            yield return "screen";
            yield return "click Recibir recompensa";
            yield return "wait 2";
            yield return "screen";
            yield return "key E";
            yield return "wait 2";
            yield return "key C";
            yield return "wait 1";
            yield return "key F";
            yield return "wait 2";
            // The ride to the heart of the desert takes minutes: the beast is put there (the
            // mission looks twice a second).
            gm.Deployed.TeleportTo(Desert(gm) + Vector3.up, Quaternion.identity);
            // A wait long enough for the mission's periodic check to run at least once with the
            // beast in place.
            yield return "wait 32";
            yield return "screen";
            // And back beside the commander.
            gm.Deployed.TeleportTo(gm.Missions.CommanderPos + new Vector3(gm.Deployed.Radius + 3f, 1f, 0f), Quaternion.identity);
            yield return "wait 2";
            yield return "key E";
            yield return "wait 2";
            yield return "click Recibir recompensa";
            yield return "wait 2";
            yield return "screen";
        }

        [Fact]
        public void ActTwoEndsWithItsLastMissionUntilActThreeComes()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Acto2));
            using (var run = new GameRun())
            {
                // The last mission of act 2 running (3 titans), with the third titan down.
                PlayerProfile save = Profile(Beast("colmillo", 16));
                // Step 20 with a `KillTitan` mission counting 3. Progress stands at 2 while
                // `titansKilled` is already 3, so the mission should complete when the commander
                // is met.
                save.storyStep = 20;
                save.storyStarted = true;
                save.titansKilled = 3;
                // Achievements already held, so their notices do not come up during the talk.
                save.achievements.AddRange(new[] { "historia", "titan" });
                save.story = new MissionState { type = (int)MissionType.KillTitan, count = 3, progress = 2, rewardCredits = 10000, rewardFragments = 10, rewardCores = 2, title = "Leyenda de las tierras exteriores" };
                Save(run, save);
                // The first talk takes the reward, E closes it, and the second talk takes none.
                // `TalkToVega` skips `Continue` the second time because the game is no longer on
                // its title.
                run.Play(TalkToVega(true).Concat(new[] { "key E", "wait 2" }).Concat(TalkToVega(false)));

                var last = run.Screen(0);
                Assert.Contains(last, l => l.Contains("Fin del Acto 2. El Acto 3 llega en una próxima actualización."));
                // The act-2 end offers no further mission.
                Assert.DoesNotContain(last, l => l.Contains("Nueva misión"));
                var after = run.Screen(1);
                Assert.Contains(after, l => l.Contains("Los tres guardianes han caído gracias a ti."));
                // With nothing left to hand in, the second talk shows no reward button.
                Assert.DoesNotContain("[button] Recibir recompensa", after);

                PlayerProfile p = Saved(run);
                Assert.Equal(Story.Act2End, p.storyStep);
                Assert.False(p.storyStarted);
                // Matches the mission's `rewardCores = 2`.
                Assert.Equal(2, p.ancientCores);
            }
        }

        /// <summary>
        /// The first run is built before this test sets any phase, while the second is built after
        /// the act-2 phase is set. The same save is used in both.
        /// </summary>
        [Fact]
        public void ActTwoStaysBehindTheDemoGateAndASaveFromTheDemoGoesOnInTheFullGame()
        {
            string demoSave;
            using (var run = new GameRun())
            {
                Save(run, ActOneDone());
                run.Play(TalkToVega(true));
                Assert.Contains(run.Screen(0), l => l.Contains("¡Terminaste la demo!"));
                Assert.DoesNotContain(run.Screen(0), l => l.Contains("Nueva misión"));
                PlayerProfile p = Saved(run);
                // At the gate the story stops at `Act1End` and no mission is running.
                Assert.Equal(Story.Act1End, p.storyStep);
                Assert.False(p.storyStarted);
                // The raw save file is taken from the first run's data folder to be handed to the
                // second run.
                demoSave = File.ReadAllText(Path.Combine(run.DataDir, "perfil.json"));
            }
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Acto2));
            using (var run = new GameRun())
            {
                // Written before `Play`, so the second run loads the demo's save.
                File.WriteAllText(Path.Combine(run.DataDir, "perfil.json"), demoSave);
                // No reward this time: it was already taken in the demo.
                run.Play(TalkToVega(false));
                var s = run.Screen(0);
                // The intro of the first act-2 mission is shown with its objective.
                Assert.Contains(s, l => l.Contains(Story.Steps[11].intro) && l.Contains("Objetivo: Llega al corazón de: "));
                PlayerProfile p = Saved(run);
                // `storyStep` stays at `Act1End` while a mission starts, so the full game picks up
                // exactly where the demo stopped.
                Assert.Equal(Story.Act1End, p.storyStep);
                Assert.True(p.storyStarted);
                Assert.Equal(Story.Steps[11].title, p.story.title);
            }
        }

        /// <summary>Continue, walk to the commander, E (and take the reward when there is one).</summary>
        static IEnumerable<string> TalkToVega(bool reward)
        {
            var gm = GameManager.Instance;
            // Only leaves the title when there is no manager yet or the game is on its title, so a
            // second call in the same run goes straight to the walk.
            if (gm == null || gm.InTitle) foreach (string c in Continue(30, 2)) yield return c;
            // Read again because it may have been null before `Continue`.
            gm = GameManager.Instance;
            foreach (string c in WalkTo(() => gm.Missions.CommanderPos, 3f)) yield return c;
            yield return "key E";
            yield return "wait 2";
            if (reward)
            {
                yield return "click Recibir recompensa";
                yield return "wait 2";
            }
            yield return "screen";
        }

        /// <summary>
        /// A profile at step 10 whose guardian mission is complete with its reward unclaimed, which
        /// is what the commander hands in first.
        /// </summary>
        static PlayerProfile ActOneDone()
        {
            PlayerProfile p = Profile(Beast("colmillo", 16));
            p.storyStep = 10;
            p.storyStarted = true;
            p.story = new MissionState { type = (int)MissionType.KillGuardian, target = "2", count = 1, progress = 1, complete = true, rewardCredits = 5000, rewardFragments = 5, rewardCores = 1, title = "El Santuario Gris" };
            return p;
        }

        /// <summary>
        /// Scans rings of radius 200 to 480 m in steps of 20 m, 36 directions each, 10° apart. For
        /// example r = 200, k = 9 gives (200, 0, 0). The first point that is desert, with the
        /// biome's second output above 0.7 and ground more than 2 m above the water, is returned at
        /// ground height plus 0.5.
        /// </summary>
        static Vector3 Desert(GameManager gm)
        {
            for (int r = 200; r < 500; r += 20)
                for (int k = 0; k < 36; k++)
                {
                    var q = new Vector3(Mathf.Sin(k * 10f * Mathf.Deg2Rad) * r, 0f, Mathf.Cos(k * 10f * Mathf.Deg2Rad) * r);
                    if (WorldGenerator.BiomeAt(q, out float t) == Biome.Desierto && t > 0.7f && gm.GroundHeight(q) > gm.World.waterLevel + 2f)
                        return q + Vector3.up * (gm.GroundHeight(q) + 0.5f);
                }
            // Reached only when no ring holds such a point, which fails the test.
            throw new InvalidOperationException("no desert");
        }

        // ---------------- Dungeon portals ----------------

        [Fact]
        public void TheCavernPortalLeadsToTheScrapQueenAndOutWithTheChest()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Mazmorras));
            using (var run = new GameRun())
            {
                Save(run, Profile(Beast("colmillo", 10)));
                run.Play(CavernWon());

                var panel = run.Screen(0);
                Assert.Contains("[label] MAZMORRA  " + DungeonSystem.Names[3], panel);
                // Before any clear only Normal, the first of the three Entrar buttons, is enabled;
                // the order is checked too.
                Assert.Equal(new[] { "[button] Entrar", "[button] (disabled) Entrar", "[button] (disabled) Entrar" }, panel.Where(l => l.EndsWith("Entrar")));
                Assert.Contains(run.Screen(1), l => l.Contains(DungeonSystem.Names[3] + " Normal   núcleos 0/3"));
                Assert.Contains(run.Screen(2), l => l.EndsWith("el Nido está abierto"));
                Assert.Contains(run.Screen(3), l => l.EndsWith("¡derrota a la Reina Chatarra!"));
                Assert.Contains(run.Screen(4), l => l.StartsWith("[label] ¡La Reina Chatarra cayó!"));
                var loot = run.Screen(5);
                Assert.Contains(loot, l => l.EndsWith("completada · sal por el portal del Nido"));
                // The first Normal clear unlocks the Hard difficulty, recorded below as
                // `dungeonTier[3] == 1`.
                Assert.Contains(loot, l => l.StartsWith("[label] Cofre: ") && l.Contains("¡Desbloqueaste la dificultad Difícil!"));
                var outside = run.Screen(6);
                Assert.DoesNotContain(outside, l => l.StartsWith("[label] MAZMORRA"));
                // After a clear, the portal outside shows a 15-minute recharge.
                Assert.Contains("[label] " + DungeonSystem.Names[3] + ": se recarga en 15 min", outside);

                PlayerProfile p = Saved(run);
                Assert.Equal(1, p.dungeonClears);
                Assert.Equal(1, p.dungeonTier[3]);
                // The recharge is kept under the key "mazmorra" plus the portal index.
                Assert.Contains("mazmorra3", p.cdKey);
                Assert.Equal(1, p.beasts[0].bondDungeons);
            }
        }

        /// <summary>
        /// Script for the cavern won. Positions are taken from scene objects found by name,
        /// relative to the dungeon root `Mazmorra_3` read once inside.
        /// </summary>
        IEnumerable<string> CavernWon()
        {
            foreach (string c in Mount()) yield return c;
            foreach (string c in EnterFrom(3)) yield return c;
            // Read after entering, since the dungeon's objects are looked up in the scene by name.
            Vector3 o = Named("Mazmorra_3")[0].position;
            yield return "screen";
            // The lasers go off at their switch, the cracked wall comes down.
            Go(Named("Interruptor")[0].position + new Vector3(3f, 0f, 3f));
            yield return "wait 2";
            yield return "key E";
            yield return "wait 2";
            Vector3 wall = Flat(Named("Muro agrietado")[0].position, o.y);
            // Four metres from the wall toward the dungeon root, at floor height. With the wall at
            // (10, y, 0) and the root at (0, y, 0), the beast stands at (6, y, 0).
            Go(wall + (Flat(o, o.y) - wall).normalized * 4f);
            yield return "wait 2";
            yield return "key E";
            yield return "wait 2";
            // Each core: near it (its guard comes out), the fight, then over it.
            foreach (Transform core in Named("Nucleo"))
            {
                Vector3 at = Flat(core.position, o.y);
                // Fifteen metres north of the core first, to bring its guard out before stepping
                // onto the core.
                Go(at + new Vector3(0f, 0f, 15f));
                yield return "wait 2";
                Fight();
                yield return "wait 2";
                Go(at);
                yield return "wait 2";
            }
            yield return "screen";
            // Into the nest (the chest will stand at its far side).
            Go(o + new Vector3(0f, 0f, -10f));
            yield return "wait 2";
            yield return "screen";
            Fight();
            yield return "wait 2";
            yield return "screen";
            // Stands on every chest in turn.
            foreach (Transform chest in Named("Cofre")) Go(chest.position);
            yield return "wait 2";
            yield return "screen";
            // Twelve metres south of the root is the nest's exit portal, taken with E.
            Go(o + new Vector3(0f, 0f, -12f));
            yield return "wait 2";
            yield return "key E";
            yield return "wait 2";
            // Back outside, the beast is placed at the cavern portal, where the recharge label is
            // shown.
            foreach (string c in AtPortal(3)) yield return c;
            yield return "screen";
        }

        [Fact]
        public void FallingInTheCavernSendsThePilotHomeWithNothing()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Mazmorras));
            using (var run = new GameRun())
            {
                Save(run, Profile(Beast("colmillo", 10)));
                run.Play(CavernLost());

                // `Screen(1)` comes after the fall; `Screen(0)` is the portal panel from
                // `EnterFrom`.
                var s = run.Screen(1);
                Assert.DoesNotContain(s, l => l.StartsWith("[label] MAZMORRA"));
                Assert.Contains("[label] Tuve que salir de la mazmorra... la próxima vez iré mejor preparado.", s);
                Assert.Contains("[label] ¡COLMILLO CAYÓ!", s);
                Assert.Contains("[label] Sin bestia desplegada", s);

                PlayerProfile p = Saved(run);
                Assert.Equal(0, p.dungeonClears);
                Assert.Equal(0, p.dungeonTier[3]);
                Assert.DoesNotContain("mazmorra3", p.cdKey);
                // The beast is saved with no health left.
                Assert.Equal(0f, p.beasts[0].hpFraction);
            }
        }

        IEnumerable<string> CavernLost()
        {
            foreach (string c in Mount()) yield return c;
            foreach (string c in EnterFrom(3)) yield return c;
            var gm = GameManager.Instance;
            // Into the first pack's zone; the pack's bites, sped up, bring the beast down.
            Vector3 o = Named("Mazmorra_3")[0].position;
            // Corner offset of (-99, -99) from the root, inside the first pack's zone.
            Go(o + new Vector3(-99f, 0f, -99f));
            yield return "wait 2";
            // The damage is credited to the first living enemy found.
            BeastController biter = gm.Dungeon.VideoEnemies.FirstOrDefault(e => e != null && e.IsAlive);
            // Ten times the beast's maximum health, far more than it can have, so it falls in one
            // hit.
            gm.Deployed.TakeDamage(gm.Deployed.stats.maxHp * 10f, gm.Deployed.transform.position, biter);
            yield return "wait 3";
            yield return "screen";
        }

        [Fact]
        public void TheCryptPortalLeadsThroughTheSealsToTheGuardian()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Mazmorras));
            using (var run = new GameRun())
            {
                // A party: the beast out and two companions.
                PlayerProfile party = Profile(Beast("coloso", 30), Beast("coloso", 30), Beast("coloso", 30));
                // The two other beasts, by uid, become companions.
                party.companionUids.AddRange(party.beasts.Skip(1).Select(b => b.uid));
                Save(run, party);
                run.Play(CryptWon());

                // `Screen(1)` is the first screen inside; `Screen(0)` is the portal panel.
                Assert.Contains(run.Screen(1), l => l.Contains(DungeonSystem.Names[0] + " Normal   sellos 0/4 · grabados 0/4"));
                Assert.Contains(run.Screen(2), l => l.StartsWith("[label] Viejo Cavador: «Cuatro sellos"));
                Assert.Contains(run.Screen(3), l => l.StartsWith("[label] ¡Ese no era! Los sellos se apagaron"));
                var open = run.Screen(4);
                Assert.Contains(open, l => l.EndsWith("la Cámara está abierta"));
                Assert.Contains(open, l => l.StartsWith("[label] ¡Los 4 sellos despertaron!"));
                Assert.Contains(run.Screen(5), l => l.EndsWith("¡derrota al Guardián de la Cripta!"));
                var loot = run.Screen(6);
                Assert.Contains(loot, l => l.EndsWith("completada · sal por el portal de la Cámara"));
                Assert.Contains(loot, l => l.StartsWith("[label] Cofre: "));
                Assert.DoesNotContain(run.Screen(7), l => l.StartsWith("[label] MAZMORRA"));

                PlayerProfile p = Saved(run);
                Assert.Equal(1, p.dungeonClears);
                Assert.Equal(1, p.dungeonTier[0]);
                Assert.Equal(1, p.resonantCores);
                Assert.Equal(1, p.beasts[0].bondCrypts);
            }
        }

        /// <summary>
        /// Script for the crypt. It talks to the digger, wakes the second seal first to trigger the
        /// guards, then wakes all four in order, walks into the chamber from the north, kills the
        /// guardian, takes the chest and leaves by the chamber's portal.
        /// </summary>
        IEnumerable<string> CryptWon()
        {
            foreach (string c in Mount()) yield return c;
            foreach (string c in EnterFrom(0)) yield return c;
            var gm = GameManager.Instance;
            DungeonSystem d = gm.Dungeon;
            yield return "screen";
            // Three metres east of the digger, within reach for E.
            Go(Named("Viejo Cavador")[0].position + new Vector3(3f, 0f, 0f));
            yield return "wait 2";
            yield return "key E";
            yield return "wait 2";
            yield return "screen";
            // The second seal first: wrong, the guards wake.
            Go(d.VideoSealPos(1));
            yield return "wait 2";
            yield return "key E";
            yield return "wait 2";
            yield return "screen";
            Fight();
            // Seals 0 to 3 in order, each after a wait and each followed by a fight for any guards
            // it brings.
            for (int k = 0; k < 4; k++)
            {
                // A seal answers once a second.
                yield return "wait 60";
                Go(d.VideoSealPos(k));
                yield return "wait 2";
                yield return "key E";
                yield return "wait 2";
                Fight();
            }
            yield return "screen";
            // From the north, straight through the chamber's door (the chest will stand at its centre).
            Go(d.VideoChamber + new Vector3(-3f, 0f, 64f));
            foreach (float z in new[] { 48f, 8f }) foreach (string c in WalkTo(() => d.VideoChamber + new Vector3(-3f, 0f, z), 3f)) yield return c;
            yield return "screen";
            Fight();
            yield return "wait 3";
            foreach (Transform chest in Named("Cofre")) Go(chest.position);
            yield return "wait 2";
            yield return "screen";
            // Fourteen metres north of the chamber centre is its exit portal.
            Go(d.VideoChamber + new Vector3(0f, 0f, 14f));
            yield return "wait 2";
            yield return "key E";
            yield return "wait 2";
            yield return "screen";
        }

        [Fact]
        public void ARoomDungeonPortalLeadsRoomByRoomToTheBossAndItsChest()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Mazmorras));
            using (var run = new GameRun())
            {
                Save(run, Profile(Beast("colmillo", 10)));
                run.Play(RoomsWon());

                Assert.Contains(run.Screen(1), l => l.Contains(DungeonSystem.Names[1] + " Normal   sala 1/4"));
                Assert.Contains(run.Screen(2), l => l.Contains("sala 1/4 · enemigos: 3"));
                Assert.Contains(run.Screen(3), l => l.EndsWith("sala 2/4"));
                Assert.Contains(run.Screen(4), l => l.StartsWith("[label] ¡El jefe cayó!"));
                Assert.Contains(run.Screen(5), l => l.EndsWith("completada · vuelve al portal"));
                Assert.DoesNotContain(run.Screen(6), l => l.StartsWith("[label] MAZMORRA"));

                PlayerProfile p = Saved(run);
                Assert.Equal(1, p.dungeonClears);
                Assert.Equal(1, p.dungeonTier[1]);
                Assert.Contains("mazmorra1", p.cdKey);
            }
        }

        /// <summary>
        /// Script for the room dungeon, portal 1: four rooms cleared in turn, then the chest, then
        /// the exit at 38 m south of the root.
        /// </summary>
        IEnumerable<string> RoomsWon()
        {
            foreach (string c in Mount()) yield return c;
            foreach (string c in EnterFrom(1)) yield return c;
            Vector3 o = Named("Mazmorra_1")[0].position;
            yield return "screen";
            for (int room = 1; room <= 4; room++)
            {
                // Rooms are 116 m apart; a room wakes when the beast is well inside it.
                Go(o + new Vector3(0f, 0f, room * 116f - 30f));
                yield return "wait 2";
                // Screens are taken only in the first room: one on arrival with its enemy count,
                // one after the fight showing room 2.
                if (room == 1) yield return "screen";
                Fight();
                yield return "wait 2";
                if (room == 1) yield return "screen";
            }
            yield return "screen";
            // Only the first chest found.
            Go(Named("Cofre")[0].position);
            yield return "wait 2";
            yield return "screen";
            Go(o + new Vector3(0f, 0f, -38f));
            yield return "wait 2";
            yield return "key E";
            yield return "wait 2";
            yield return "screen";
        }

        /// <summary>
        /// Checks what is refused before the cavern's locks are open, and that the pads work: a
        /// plain pad moves the party and the trap drops it into a pit.
        /// </summary>
        [Fact]
        public void TheCavernCoresWaitForTheirLocksAndOnePortalIsATrap()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Mazmorras));
            using (var run = new GameRun())
            {
                Save(run, Profile(Beast("colmillo", 10)));
                var log = new List<string>();
                run.Play(CavernLocksAndPads(log));

                // Over every core with the switch, the wall and the guard left alone.
                Assert.Contains(run.Screen(1), l => l.EndsWith("núcleos 0/3"));
                // At the nest, shut: no queen.
                Assert.Contains(run.Screen(2), l => l.EndsWith("núcleos 0/3"));
                Assert.DoesNotContain(run.Screen(2), l => l.Contains("REINA"));
                // The plain pads move the party to another zone, the trap to the pit.
                Assert.Equal(new[] { "back at the trap pad", "moved" }, log);
                var pit = run.Screen(3);
                // The pit's ambush holds six enemies.
                Assert.Contains(pit, l => l.Contains("¡EMBOSCADA! enemigos: 6"));
                Assert.Contains(run.Screen(4), l => l.EndsWith("núcleos 0/3"));
            }
        }

        /// <summary>
        /// Script that stands on every core too early, visits the shut nest, then tries the
        /// coloured pads until one plain pad and the trap have each been seen. Results go into
        /// `log`.
        /// </summary>
        IEnumerable<string> CavernLocksAndPads(List<string> log)
        {
            foreach (string c in Mount()) yield return c;
            foreach (string c in EnterFrom(3)) yield return c;
            var gm = GameManager.Instance;
            Vector3 o = Named("Mazmorra_3")[0].position;
            foreach (Transform core in Named("Nucleo"))
            {
                Go(Flat(core.position, o.y));
                yield return "wait 2";
            }
            yield return "screen";
            // Five metres north of the root, at the nest, still shut.
            Go(o + new Vector3(0f, 0f, 5f));
            yield return "wait 2";
            yield return "screen";
            Fight();
            // The pads, one after the other, until a plain one and the trap have answered.
            Transform[] pads = Named("Portal azul").Concat(Named("Portal verde")).Concat(Named("Portal amarillo")).Concat(Named("Portal morado")).ToArray();
            bool moved = false, trap = false;
            // The list is walked twice, so a pad that did not answer the first time gets a second
            // try.
            foreach (Transform pad in pads.Concat(pads))
            {
                if (moved && trap) break;
                // The pads answer every two seconds.
                yield return "wait 125";
                // Clears any awake enemy before stepping onto the next pad.
                Fight();
                Go(pad.position);
                yield return "wait 2";
                Vector3 off = gm.PlayerPosition - pad.position;
                // More than 20 m below the pad means the trap dropped the party into the pit.
                if (off.y < -20f)
                {
                    yield return "screen";
                    Fight();
                    yield return "wait 2";
                    yield return "screen";
                    off = gm.PlayerPosition - pad.position;
                    off.y = 0f;
                    // After the pit fight, less than 12 m from the pad horizontally counts as
                    // being returned to the trap pad.
                    log.Add(off.magnitude < 12f ? "back at the trap pad" : "elsewhere " + off.magnitude);
                    trap = true;
                }
                else
                {
                    off.y = 0f;
                    // More than 50 m away horizontally counts as a move to another zone. A pad
                    // that leaves the party where it was is logged, and that entry fails the log
                    // assertion.
                    if (off.magnitude > 50f) moved = true;
                    else log.Add("stayed on " + pad.name);
                }
            }
            // Always last, so the log ends with "moved" when any plain pad answered.
            log.Add(moved ? "moved" : "never moved");
        }

        /// <summary>
        /// The state kept in the save comes back in play: the foundry's Normal clear, the cavern's
        /// remaining recharge, and leaving a dungeon early adding no recharge.
        /// </summary>
        [Fact]
        public void ThePortalsKeepTheirUnlocksAndRechargesAndLeavingEarlyCostsNoWait()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Mazmorras));
            using (var run = new GameRun())
            {
                // The foundry beaten once in Normal; the cavern beaten a few minutes ago, 570 s of
                // its recharge left. The save's clock mark, a day ahead of the machine's time, holds
                // the game's clock there, so the time the run takes doesn't count.
                PlayerProfile save = Profile(Beast("colmillo", 10));
                // Tier 1 at index 1 marks the foundry's Normal as cleared, which enables its
                // second Entrar button.
                save.dungeonTier[1] = 1;
                DateTime clock = DateTime.UtcNow.AddDays(1);
                save.clockSeen = clock.Ticks;
                save.cdKey.Add("mazmorra3");
                // `cdKey` and `cdUntil` are parallel lists, filled in pairs. The 570 s left, 9.5
                // minutes, is shown as 10 min.
                save.cdUntil.Add(clock.AddSeconds(570).Ticks);
                Save(run, save);
                run.Play(PortalsFromTheSave());

                var cavern = run.Screen(0);
                Assert.Contains("[label] " + DungeonSystem.Names[3] + ": se recarga en 10 min", cavern);
                Assert.Contains("[label] Esta mazmorra se está recargando.", cavern);
                Assert.DoesNotContain(cavern, l => l.StartsWith("[label] MAZMORRA"));
                var panel = run.Screen(1);
                Assert.Contains(panel, l => l.StartsWith("[label] Normal") && l.EndsWith("✓ superada"));
                // With tier 1 the first two difficulties are open and only the third stays
                // disabled.
                Assert.Equal(new[] { "[button] Entrar", "[button] Entrar", "[button] (disabled) Entrar" }, panel.Where(l => l.EndsWith("Entrar")));
                Assert.Contains("[label] [E] Salir (pierdes el progreso)", run.Screen(2));
                var left = run.Screen(3);
                Assert.Contains("[label] Tuve que salir de la mazmorra... la próxima vez iré mejor preparado.", left);
                Assert.Contains(left, l => l.StartsWith("[label] [E] Entrar a " + DungeonSystem.Names[1]));

                PlayerProfile p = Saved(run);
                Assert.Equal(0, p.dungeonClears);
                Assert.Equal(1, p.dungeonTier[1]);
                // Leaving early starts no recharge for the foundry.
                Assert.DoesNotContain("mazmorra1", p.cdKey);
            }
        }

        /// <summary>
        /// Script: at the cavern portal, E is refused for the recharge. At the foundry portal it
        /// opens the panel, enters Normal, goes to the exit 38 m south of the root, screens the
        /// exit prompt, leaves with E and screens outside.
        /// </summary>
        IEnumerable<string> PortalsFromTheSave()
        {
            foreach (string c in Mount()) yield return c;
            foreach (string c in AtPortal(3)) yield return c;
            yield return "key E";
            yield return "wait 2";
            yield return "screen";
            foreach (string c in AtPortal(1)) yield return c;
            yield return "key E";
            yield return "wait 2";
            yield return "screen";
            yield return "click Entrar";
            yield return "wait 2";
            Go(Named("Mazmorra_1")[0].position + new Vector3(0f, 0f, -38f));
            yield return "wait 2";
            yield return "screen";
            yield return "key E";
            yield return "wait 2";
            foreach (string c in AtPortal(1)) yield return c;
            yield return "screen";
        }

        /// <summary>Continue, call the beast (C) and get on (F).</summary>
        static IEnumerable<string> Mount() => Join(Continue(30, 2), CallAndBoard(1, 2));

        /// <summary>At portal k: E, Entrar (Normal).</summary>
        static IEnumerable<string> EnterFrom(int k)
        {
            foreach (string c in AtPortal(k)) yield return c;
            yield return "key E";
            yield return "wait 2";
            // This screen shows the portal's panel, which is `Screen(0)` in the dungeon tests.
            yield return "screen";
            // The click goes to the first Entrar button, Normal.
            yield return "click Entrar";
            yield return "wait 2";
        }

        /// <summary>The ride out to portal k takes minutes: the beast is put beside it.</summary>
        static IEnumerable<string> AtPortal(int k)
        {
            GameManager gm = GameManager.Instance;
            gm.Dungeon.PortalPos(k, out Vector3 portal);
            // Six metres east and one metre up from the portal, near enough for E.
            gm.Deployed.TeleportTo(portal + new Vector3(6f, 1f, 0f), Quaternion.identity);
            yield return "wait 2";
        }

        /// <summary>Inside a dungeon the ride from spot to spot is a jump.</summary>
        static void Go(Vector3 at)
        {
            BeastController me = GameManager.Instance.Deployed;
            // One and a half metres above the spot, keeping the beast's heading.
            me.TeleportTo(at + Vector3.up * 1.5f, me.transform.rotation);
        }

        /// <summary>The fight, which takes minutes of aiming and firing: the dungeon's beasts fall to the player's.</summary>
        static void Fight()
        {
            GameManager gm = GameManager.Instance;
            // Iterates a copy of the enemy list, so the loop does not depend on the list staying
            // the same while enemies die. Each living enemy takes 100 times its maximum health,
            // credited to the player's beast.
            foreach (BeastController e in gm.Dungeon.VideoEnemies.ToList())
                if (e != null && e.IsAlive) e.TakeDamage(e.stats.maxHp * 100f, e.transform.position, gm.Deployed);
        }

        /// <summary>
        /// Finds every active Transform with exactly this name, in no set order.
        /// </summary>
        static Transform[] Named(string name) =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t != null && t.name == name).ToArray();

        /// <summary>
        /// Keeps x and z and puts the point at the given height, the dungeon root's floor.
        /// </summary>
        static Vector3 Flat(Vector3 v, float y) => new Vector3(v.x, y, v.z);

        // ---------------- The player ----------------

        /// <summary>Runs (Shift + W) with the camera turned toward the target until within reach.</summary>
        static IEnumerable<string> WalkTo(Func<Vector3> target, float reach)
        {
            GameManager gm = GameManager.Instance;
            yield return "hold LeftShift";
            yield return "hold W";
            // At most 100 steps of "wait 5"; after that the keys are released wherever the player
            // is.
            for (int i = 0; i < 100; i++)
            {
                // Only the horizontal distance is compared with `reach`.
                Vector3 d = target() - gm.PlayerPosition;
                d.y = 0f;
                if (d.magnitude < reach) break;
                // Yaw from `Atan2(x, z)`: a target due north gives 0° and one due east gives 90°.
                gm.Cam.yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                yield return "wait 5";
            }
            yield return "release W";
            yield return "release LeftShift";
            yield return "wait 2";
        }

        // ---------------- The save ----------------

        static BeastData Beast(string species, int level) => new BeastData
        {
            uid = Guid.NewGuid().ToString("N"), speciesId = species, level = level, hpFraction = 1f, sync = 20f
        };

        /// <summary>
        /// A game some hours in, past its first missions, with these beasts (the first one
        /// active): the save the jobs start from, which playing would take hours to reach.
        /// </summary>
        static PlayerProfile Profile(params BeastData[] beasts)
        {
            // Starts at story step 2 with tutorials off; the first beast is the active one.
            var p = new PlayerProfile { credits = 5000, fragments = 20, storyStep = 2, tutorialsOff = true, activeBeastUid = beasts[0].uid };
            p.beasts.AddRange(beasts);
            // Its first achievement long won, so its notice doesn't hold up the others.
            p.achievements.Add("primera");
            // Fresh recharge lists; tests add a key and its end time to them in matching order.
            p.cdKey = new List<string>();
            p.cdUntil = new List<long>();
            return p;
        }
    }
}
