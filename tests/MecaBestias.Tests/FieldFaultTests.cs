using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static MecaBestias.Tests.PlayerSteps;

namespace MecaBestias.Tests
{
    /// <summary>
    /// Faults seen in play: the hangar's changes reaching the beast that is out, the villagers'
    /// visits, text fixed before the language was chosen, the armor slot's list,
    /// and a beast put back at the sky hub with its pack.
    /// </summary>
    public class FieldFaultTests
    {
        static GameManager Gm => GameManager.Instance;

        [Fact]
        public void HangarChangesReachTheBeastOutAndTheArmorHasItsOwnHeading()
        {
            using (var run = new GameRun())
            {
                // Personalizacion (the decals) is phase 6.
                GameRun.SetPhase(6);
                // The twin laser in slot 1 and the stock cannon to put in slot 2; 50 kills give
                // the «Rojo cazador» paint.
                var p = ProfileWithBeast();
                p.storyStep = 3;
                p.credits = 1000;
                p.kills = 50;
                p.achievements.Add("caza50");
                p.beasts[0].level = 5;
                p.beasts[0].weaponId = "w_laser_1";
                p.ownedParts.Add("w_laser_1");
                Save(run, p);
                bool painted = false, decal = false;
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueToHangar()) yield return c;
                    Color was = Gm.Deployed.rig.primary;
                    foreach (string c in new[] { "click Equipo", "wait 2", "click Lista de piezas", "wait 2", "screen", "click Ranura 2", "wait 2",
                                                 "click Garaje y party", "wait 2", "click Pintura: ", "wait 2" })
                        yield return c;
                    painted = Gm.Deployed.rig.primary != was;
                    foreach (string c in new[] { "click Comprar Franjas", "wait 2", "click Cerrar", "wait 2" }) yield return c;
                    decal = Gm.Deployed.GetComponentsInChildren<Transform>().Any(t => t.name == "Calcomania");
                    foreach (string c in CallAndBoard(10, 5)) yield return c;
                    yield return "key Digit2";
                    yield return "wait 2";
                    yield return "screen";
                }

                List<string> parts = run.Screen(0);
                Shows(parts, "ARMADURA  equipado: ");
                Assert.Single(parts, l => l.Contains("GENERADOR  equipado: "));
                // Key 2 takes the arm put in slot 2; the paint and the decal show at once.
                List<string> field = run.Screen(1);
                DoesNotShow(field, "Sin arma secundaria");
                Shows(field, "[2] " + Catalog.GetPart("w_pulse_1").name);
                Shows(field, "[1] " + Catalog.GetPart("w_laser_1").name);
                Assert.True(painted);
                Assert.True(decal);
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void AVisitStoryIsHandedInBackInTown(int step)
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                // Iker's story accepted: the heart of the Desierto de Ámbar (0) or the Santuario Gris (2).
                var p = new PlayerProfile { version = GameVersion.SaveFormat, storyStarted = true, storyStep = 3, tutorialsOff = true };
                AddTopBeasts(p, "colmillo", 100, 0);
                p.villagers.Add(new VillagerState { index = 2, step = step, accepted = true });
                Save(run, p);
                run.Play(Script());
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    Vector3 at = step == 2 ? Gm.World.ruins[2] : Desert(), iker = Named("Aldeano_Iker");
                    foreach (string c in GoOut(at, step == 2 ? 30f : 5f, 3000)) yield return c;
                    foreach (string c in BackToIker(iker)) yield return c;
                    yield return "key E";
                    yield return "wait 2";
                    yield return "screen";
                    yield return "click Entregar";
                    yield return "wait 2";
                }

                Shows(run.Screen(), "[button] Entregar");
                Assert.Equal(step + 1, Saved(run).villagers.Single(v => v.index == 2).step);
            }
        }

        /// <summary>The point of the desert's heart nearest the town, on a 20 m grid.</summary>
        static Vector3 Desert()
        {
            Vector3 c = Gm.World.townCenter;
            var grid = from x in Enumerable.Range(-30, 61) from z in Enumerable.Range(-30, 61) select c + new Vector3(x * 20f, 0f, z * 20f);
            return grid.Where(q => WorldGenerator.BiomeAt(q, out float s) == Biome.Desierto && s > 0.7f).OrderBy(q => (q - c).sqrMagnitude).First();
        }

        /// <summary>
        /// Back to Iker: in through the gate (north, east or west) that faces the player, then
        /// by the town's centre and its west side (he stands behind the hangar's west wall).
        /// </summary>
        static IEnumerable<string> BackToIker(Vector3 iker)
        {
            Vector3 c = Gm.World.townCenter, d = Gm.PlayerPosition - c;
            float toward = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float gate = new[] { 0f, 90f, 270f }.OrderBy(g => Mathf.Abs(Mathf.DeltaAngle(g, toward))).First() * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Sin(gate), 0f, Mathf.Cos(gate));
            return Join(Go(c + dir * 70f, 4f, 3000), Go(c + dir * 40f, 4f, 600), Go(c, 8f, 600), Go(c + Vector3.left * 20f, 4f, 600), Go(iker, 5f, 600));
        }

        static Vector3 Named(string name) =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name == name).position;

        [Fact]
        public void TextMadeBeforeTheLanguageIsChosenFollowsIt()
        {
            // English picked on a Spanish system, in a process of its own (the game's tables keep
            // the language they were first made in).
            using (var run = new GameRun(chooseSpanish: false))
            {
                var p = ProfileWithBeast();
                p.storyStep = 3;
                p.beasts.Add(new BeastData { uid = "b2", speciesId = "colmillo", level = 1, hpFraction = 1f });
                Save(run, p);
                string lang = Environment.GetEnvironmentVariable("LANG");
                Environment.SetEnvironmentVariable("LANG", "es_ES.UTF-8");
                try
                {
                    run.Launch("wait 30\nclick English\nwait 30\nscreen\nclick Credits\nwait 5\nscreen\nclick Back\nwait 5\n" +
                               "click Continue\nwait 10\nhold W\nwait 300\nrelease W\nkey E\nwait 30\nclick Gear\nwait 5\nscreen\nkey Escape\n" +
                               "wait 20500\nscreen\nwait 6000\nscreen\nquit\n");
                }
                finally { Environment.SetEnvironmentVariable("LANG", lang); }
                Shows(run.Screen(0), "Version unnumbered");
                Shows(run.Screen(1), "Alpha · Early access · Version unnumbered");
                Shows(run.Screen(2), "HP 100%   ·   Purity 1/11   ·   1 of 2");
                // The first storm comes 4 to 7 minutes after the start and lasts 2 or more.
                Assert.Contains(run.Screen(3).Concat(run.Screen(4)), l => l.Contains("Electric Storm") || l.Contains("Sandstorm") || l.Contains("Ash Rain") || l.Contains("Blizzard"));
            }
        }

        [Fact]
        public void ABeastPutBackAtTheSkyHubStandsOnTheTopWalksOnAndLeavesWithItsPack()
        {
            using (var run = new GameRun())
            {
                GameRun.SetPhase(4);
                var p = new PlayerProfile { version = GameVersion.SaveFormat, storyStep = Story.Act2End, tutorialsOff = true };
                AddTopBeasts(p, "coloso", 100, 2);
                Save(run, p);
                // What the void takes: the hurts that come from nothing.
                int falls = 0;
                Action<BeastController, float, object, Vector3, bool> hurt = (b, amount, from, at, dot) =>
                {
                    if (from == null && b == Gm.Deployed) falls++;
                };
                float top = 0f, low = float.MaxValue, high = float.MinValue, moved = 0f;
                bool felled = false, back = false;
                BeastController.PlayerHurt += hurt;
                try { run.Play(Script()); }
                finally { BeastController.PlayerHurt -= hurt; }
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    foreach (string c in Go(Gm.World.townCenter + new Vector3(16f, 0f, 30f), 5f, 600)) yield return c;
                    yield return "key E";
                    yield return "wait 30";
                    // Off the central island between two bridges, into the void and back at the hub.
                    Vector3 off = Gm.Sky.Hub + new Vector3(35f, 0f, 60f);
                    yield return "hold W";
                    for (int f = 0; f < 300 && Gm.PlayerPosition.y > Gm.Sky.FloorY - 5f; f += 5)
                    {
                        yield return Face(off);
                        yield return "wait 5";
                    }
                    yield return "release W";
                    foreach (string c in Until(() => Gm.PlayerPosition.y > Gm.Sky.FloorY - 5f, 400)) yield return c;
                    // From its landing on it stands on the island's top, its skin above it.
                    top = Gm.Sky.FloorY + Gm.Deployed.GetComponent<CharacterController>().skinWidth;
                    for (int f = 0; f < 120 && Gm.PlayerPosition.y > top + 0.01f; f++) yield return "wait 1";
                    for (int f = 0; f < 90; f++)
                    {
                        low = Mathf.Min(low, Gm.PlayerPosition.y);
                        high = Mathf.Max(high, Gm.PlayerPosition.y);
                        yield return "wait 1";
                    }
                    // Along the north bridge: the way on is long and straight.
                    Vector3 from = Gm.PlayerPosition, pad = Gm.Sky.Hub + new Vector3(0f, 0f, -18f);
                    yield return Face(Gm.Sky.Hub + new Vector3(0f, 0f, 80f));
                    yield return "hold W";
                    yield return "wait 60";
                    moved = (Gm.PlayerPosition - from).magnitude;
                    yield return "release W";
                    // The Guardián Celeste comes to the pilot and falls to the pack.
                    BeastController boss = Gm.Spawner.All().First(b => b.IsAlive && b.name == "GuardianCeleste");
                    foreach (string c in Fight(boss, 2400, null, float.PositiveInfinity)) yield return c;
                    felled = !boss.IsAlive;
                    foreach (string c in Go(Gm.Sky.Hub, 6f, 600)) yield return c;
                    foreach (string c in Go(pad, 4f, 600)) yield return c;
                    yield return "screen";
                    yield return "key E";
                    yield return "wait 2";
                    back = !Gm.InSky && Gm.Companions.Count == 2;
                }

                Assert.True(felled);
                // One fall, one toll (15% of its life, less its defence).
                Assert.Equal(1, falls);
                Assert.True(low > top - 0.01f && high < top + 0.01f, "stood between " + low + " and " + high + " on a top at " + top);
                Assert.True(moved > 5f, "moved " + moved);
                Shows(run.Screen(), "[E] Volver al pueblo");
                Assert.True(back);
            }
        }
    }
}
