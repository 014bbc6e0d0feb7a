/*
 * Drives the game in this process with scripts of text commands such as "wait", "click", "key",
 * "hold" and "screen" passed to GameRun.Play. It then checks captured screen text, the shared
 * GameManager state and the profile saved to DataDir. Helpers from PlayerSteps build common
 * command sequences, such as starting a game or walking to a point, and read and write profiles.
 * Longer scripts are iterators, so later steps can read game state at the moment Play asks for
 * them. The last tests damage or replace the save file before the title loads and check how the
 * game treats it.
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
    /// <summary>The start: the title, a new game, the town, saving and loading, the map and options, kills.</summary>
    public class SessionTests
    {
        /// <summary>
        /// Read on every access rather than cached, so each test sees the instance that is current
        /// when it asserts.
        /// </summary>
        static GameManager Gm => GameManager.Instance;

        [Fact]
        public void TitleShowsAfterTheStart()
        {
            using (var run = new GameRun())
            {
                run.Play("wait 60", "screen");
                var s = run.Screen();
                Assert.Contains("[button] ►  Jugar", s);
                Assert.Contains("[button] Nueva partida", s);
                // Screen indices count the "screen" commands of the script in order; with one
                // capture, Screen() and Screen(0) are the same.
                Assert.True(Gm.InTitle);
                // The title alone never creates a save.
                Assert.False(File.Exists(Path.Combine(run.DataDir, "perfil.json")));
            }
        }

        [Fact]
        public void NewGamePutsThePilotInTownAndWMovesIt()
        {
            using (var run = new GameRun())
            {
                run.Play("wait 60", "click Nueva partida", "wait 10", "screen", "hold W", "wait 120", "release W", "wait 5", "screen");
                var before = run.Screen(0);
                Assert.DoesNotContain("[button] Nueva partida", before);
                Assert.Contains("[label] Sin bestia desplegada", before);
                Assert.False(Gm.Piloting);
                Assert.True(Gm.IsInTown(Gm.PlayerPosition, 0f));
                // Walking towards the terminal, which the pilot faces at the start.
                int far = Number(before, @"^\[label\] Terminal del hangar  (\d+) m$");
                int near = Number(run.Screen(1), @"^\[label\] Terminal del hangar  (\d+) m$");
                Assert.InRange(far - near, 7, 13);
                // A new game writes a save at once, starting with 700 credits.
                Assert.Equal(700, Saved(run).credits);
            }
        }

        [Fact]
        public void EAtCommanderVegaOpensTheDialog()
        {
            // Defined as an iterator so GoTo reads the commander's position when its steps are
            // reached, not when the script is built.
            IEnumerable<string> Script()
            {
                foreach (string c in NewGame(60, 5)) yield return c;
                foreach (string c in GoTo(() => Gm.Missions.CommanderPos, 2.5f)) yield return c;
                yield return "wait 5";
                yield return "screen";
                yield return "key E";
                yield return "wait 3";
                yield return "screen";
                yield return "click Entendido";
                yield return "wait 3";
                yield return "screen";
            }
            using (var run = new GameRun())
            {
                run.Play(Script());
                Assert.Contains("[label] [E] Hablar con Comandante Vega", run.Screen(0));
                var s = run.Screen(1);
                Assert.Contains("[label] COMANDANTE VEGA", s);
                // The story's lines come from its table, in the language it was first made in.
                Assert.Contains(s, l => l.StartsWith("[label] " + Story.Steps[0].intro) && l.Contains("Objetivo: Compra una mecabestia en el hangar  (0 / 1)"));
                Assert.Contains("[button] Entendido  [E]", s);
                Assert.DoesNotContain("[label] COMANDANTE VEGA", run.Screen(2));
                Assert.False(Gm.DialogOpen);
            }
        }

        [Fact]
        public void ASavedGameContinuesAfterARestartWithWhatItHad()
        {
            IEnumerable<string> FirstRun()
            {
                foreach (string c in NewGameToHangar()) yield return c;
                yield return "click Comprar";
                yield return "wait 5";
            }
            using (var run = new GameRun())
            {
                run.Play(FirstRun());
                // Uid, name and credits are taken before the second Play so they can be compared
                // after it.
                Assert.Single(Gm.Profile.beasts);
                string uid = Gm.Profile.beasts[0].uid;
                string name = Gm.Profile.beasts[0].DisplayName;
                int credits = Gm.Profile.credits;

                // This Play begins at the title, so its Screen(0) is the title and Screen(1) is
                // after Continuar.
                run.Play("wait 60", "screen", "click Continuar", "wait 10", "screen");
                var title = run.Screen(0);
                Assert.Contains("[button] ►  Continuar", title);
                Assert.Contains("[label] Partida guardada: 1 bestia  ·  " + credits + " créditos  ·  activa: " + name + " Nv 1", title);
                Assert.Contains(run.Screen(1), l => l.StartsWith("[label] " + name + " desplegada"));
                Assert.Equal(uid, Gm.Profile.beasts.Single().uid);
                Assert.Equal(uid, Gm.Deployed.data.uid);
                Assert.True(Gm.Profile.storyStarted);
            }
        }

        // The map keeps its title in the language of the first run that drew it (the tests share one process).
        static bool MapTitle(string line) => line.StartsWith("[label] MAP") && line.Contains("   [M] ");

        [Fact]
        public void MOpensTheMapAndEscTheOptions()
        {
            using (var run = new GameRun())
            {
                run.Play("wait 60", "click Nueva partida", "wait 5",
                         "key M", "wait 2", "screen",
                         "key Escape", "wait 2", "screen",
                         "key Escape", "wait 2", "screen",
                         "click Continuar  [Esc]", "wait 2", "screen");
                // Matched by prefix rather than the full title, because the title's language
                // depends on which run first drew it.
                Assert.Contains(run.Screen(0), MapTitle);
                // Esc first closes the map, and only then pauses.
                Assert.DoesNotContain(run.Screen(1), MapTitle);
                Assert.DoesNotContain("[label] PAUSA · OPCIONES", run.Screen(1));
                var options = run.Screen(2);
                Assert.Contains("[label] PAUSA · OPCIONES", options);
                Assert.Contains("[button] Guardar y salir", options);
                Assert.DoesNotContain("[label] PAUSA · OPCIONES", run.Screen(3));
                Assert.True(Gm.InputEnabled);
            }
        }

        [Fact]
        public void AWildBeastKilledByTheDeployedBeastPaysAndCountsForTheMission()
        {
            // Set by the iterator while Play runs and read by the asserts afterwards, which is why
            // they live outside it.
            int creditsBefore = 0;
            BeastController wild = null;
            IEnumerable<string> Script()
            {
                foreach (string c in Continue(60, 5)) yield return c;
                // On foot to the beast waiting on the pad, and up with F.
                foreach (string c in GoTo(() => Gm.Deployed.transform.position, Gm.Deployed.Radius + 2f)) yield return c;
                yield return "key F";
                yield return "wait 10";
                // The compass leads a novice out through a gate to a level-1 beast outside the hunt zones.
                wild = Gm.Missions.NoviceTargetBeast;
                // With no target the script ends early, and Assert.NotNull(wild) below then fails.
                if (wild == null) yield break;
                Vector3 way;
                string label;
                // Heads for the compass waypoint while one exists and the beast otherwise. A
                // radius of 0 leaves the stop test to end the walk once within 20 m of the beast.
                foreach (string c in GoTo(() => Gm.Missions.TryGetWaypoint(out way, out label) ? way : wild.transform.position,
                                                      0f, () => (wild.transform.position - Gm.PlayerPosition).magnitude < 20f))
                    yield return c;
                creditsBefore = Gm.Profile.credits;
                // Capped at 300 rounds of aim, shoot and wait 3, so a beast that cannot be killed
                // cannot hang the script.
                for (int i = 0; i < 300 && wild != null && wild.IsAlive; i++)
                {
                    Vector3 d = wild.transform.position - Gm.PlayerPosition;
                    // Atan2(x, z) gives the yaw facing the beast, e.g. d = (1, 0, 1) gives 45°.
                    Gm.Cam.yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                    // A beast that backs off is followed, so it stays in reach.
                    yield return d.magnitude > 12f ? "hold W" : "release W";
                    yield return "lmb";
                    yield return "wait 3";
                }
                yield return "release W";
                // At most two notices show at once: the kill's may wait its turn.
                for (int i = 0; i < 10 && !Gm.Toasts.Any(t => t.text.StartsWith("Derribada: ")); i++) yield return "wait 30";
                yield return "screen";
            }
            using (var run = new GameRun())
            {
                // A beast already bought and the second story step on, as the first step leaves them.
                var p = ProfileWithBeast();
                // Step index 1, the second story step, whose kill counter is checked below.
                p.storyStep = 1;
                Save(run, p);
                run.Play(Script());
                Assert.NotNull(wild);
                Assert.True(Gm.Piloting);
                Assert.False(wild.IsAlive);
                var s = run.Screen();
                // The reward in credits and scrap is parsed from the kill notice, so the test
                // needs no fixed payout.
                int credits = Number(s, @"^\[label\] Derribada: .+ Nv 1  \+(\d+) cr, \+\d+ chatarra, \+\d+ XP");
                int scrap = Number(s, @"^\[label\] Derribada: .* \+(\d+) chatarra");
                Assert.True(credits > 0 && scrap > 0);
                Assert.Contains("[label] Derriba bestias salvajes   1 / 3", s);
                var saved = Saved(run);
                // Credits are recorded just before the fight, so the saved total must differ only
                // by this kill's reward.
                Assert.Equal(creditsBefore + credits, saved.credits);
                Assert.Equal(scrap, saved.scrap);
                Assert.Equal(1, saved.kills);
                Assert.Equal(1, saved.story.progress);
                Assert.True(saved.beasts[0].xp > 0f);
                Assert.Equal(1, saved.bestiary.Single(e => e.speciesId == wild.data.speciesId).kills);
            }
        }

        // ---------------- The rules of the save ----------------

        [Fact]
        public void ASaveThatCantBeReadIsSetAsideAndTheTitleSaysSo()
        {
            using (var run = new GameRun())
            {
                string path = Path.Combine(run.DataDir, "perfil.json");
                // Truncated JSON that cannot be parsed.
                File.WriteAllText(path, "{\"credits\": 9");
                run.Play("wait 60", "screen", "click Nueva partida", "wait 5");
                var s = run.Screen();
                Assert.Contains(s, l => l.StartsWith("[label] AVISO SOBRE TU PARTIDA / Tu partida guardada estaba dañada y no se pudo leer. No se borró: quedó apartada en "));
                Assert.Contains("[button] ►  Jugar", s);
                // Single requires exactly one set-aside file, and its content must be the damaged
                // text unchanged.
                string aside = Directory.GetFiles(run.DataDir, "perfil.danada-*.json").Single();
                Assert.Equal("{\"credits\": 9", File.ReadAllText(aside));
                // The new game is saved in its place.
                Assert.Equal(700, Saved(run).credits);
            }
        }

        [Fact]
        public void ADamagedSaveWithAGoodBackupContinuesFromTheBackup()
        {
            using (var run = new GameRun())
            {
                var p = ProfileWithBeast();
                p.credits = 1234;
                // A valid profile goes into the backup and unreadable text into the main file, so
                // only the backup can load.
                File.WriteAllText(Path.Combine(run.DataDir, "perfil.json.bak"), JsonUtility.ToJson(p));
                File.WriteAllText(Path.Combine(run.DataDir, "perfil.json"), "garbage");
                run.Play("wait 60", "screen", "click Continuar", "wait 5");
                var s = run.Screen();
                Assert.Contains(s, l => l.Contains("La partida principal estaba dañada: se recuperó la copia de respaldo."));
                Assert.Contains(s, l => l.StartsWith("[label] Partida guardada: 1 bestia  ·  1234 créditos"));
                // ProfileWithBeast's beast is expected to have uid "b1".
                Assert.Equal("b1", Gm.Profile.ActiveBeast.uid);
                // Playing on writes the recovered game over the damaged one.
                Assert.Equal("b1", Saved(run).activeBeastUid);
            }
        }

        [Fact]
        public void ASaveOfANewerFormatIsNeverOverwritten()
        {
            using (var run = new GameRun())
            {
                var p = ProfileWithBeast();
                // One format above the current one marks the file as newer than this build.
                p.version = GameVersion.SaveFormat + 1;
                string path = Path.Combine(run.DataDir, "perfil.json");
                File.WriteAllText(path, JsonUtility.ToJson(p));
                // A byte snapshot, compared after playing and moving, proves the file was never
                // rewritten.
                byte[] before = File.ReadAllBytes(path);
                run.Play("wait 60", "screen", "click Nueva partida", "wait 5", "hold W", "wait 30", "release W");
                var s = run.Screen();
                Assert.Contains(s, l => l.Contains("Tu partida es de una versión más nueva del juego."));
                Assert.False(Gm.InTitle);
                Assert.True(GameManager.SaveIsNewer);
                // Neither the new game, nor its saves while playing, nor the one on quitting touched it.
                Assert.Equal(before, File.ReadAllBytes(path));
                // No backup copy of the newer save is made either.
                Assert.False(File.Exists(path + ".bak"));
            }
        }
    }
}
