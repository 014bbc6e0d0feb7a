using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static MecaBestias.Tests.PlayerSteps;

namespace MecaBestias.Tests
{
    /// <summary>
    /// What a kill and a tame give, as the game's own texts promise it: the night's scrap, the
    /// zone alpha's merits, the new species' notice and the garage the town built.
    /// </summary>
    public class KillAndTameTests
    {
        static GameManager Gm => GameManager.Instance;

        /// <summary>An awakened colmillo out and the colmillo's bestiary rewards already taken.</summary>
        static PlayerProfile Saved()
        {
            var p = new PlayerProfile { version = GameVersion.SaveFormat, storyStep = 2, tutorialsOff = true };
            AddTopBeasts(p, "colmillo", 20, 0);
            p.bestiary.Add(new BestiaryEntry { speciesId = "colmillo", seen = true, rewardsClaimed = 0xF0 });
            return p;
        }

        /// <summary>A wild beast of this species and level this far ahead of the player.</summary>
        static BeastController Wild(int level, bool elite = false, string species = "colmillo", float ahead = 25f)
        {
            Vector3 at = Gm.PlayerPosition + new Vector3(0f, 0f, ahead);
            at.y = Gm.GroundHeight(at) + 1f;
            return Gm.Spawner.SpawnExtra(at, level, species, elite);
        }

        /// <summary>The player's beast fells it; the scrap it paid.</summary>
        static int Fell(BeastController b)
        {
            int s = Gm.Profile.scrap;
            b.TakeDamage(b.stats.maxHp * 1000f, b.transform.position + Vector3.up * 2f, Gm.Deployed);
            return Gm.Profile.scrap - s;
        }

        [Fact]
        public void KillsPayTheNightsScrapTheAlphasMeritsAndAnnounceANewSpecies()
        {
            using (var run = new GameRun())
            {
                Save(run, Saved());
                int day = 0, night = 0, merits = 0;
                IEnumerable<string> Script()
                {
                    foreach (string c in Continue()) yield return c;
                    BeastController[] w = { Wild(30), Wild(30), Wild(20, true) };
                    yield return "wait 2";
                    day = Fell(w[0]);
                    // Night falls (20:30-04:30).
                    SkySystem.Instance.hour = 22f;
                    night = Fell(w[1]);
                    SkySystem.Instance.hour = 12f;
                    // A zone's alpha, as the hunt zone makes it.
                    w[2].zoneAlpha = true;
                    int m = Gm.Profile.merits;
                    Fell(w[2]);
                    merits = Gm.Profile.merits - m;
                    // A species never seen, felled as it shows up.
                    BeastController g = Wild(10, species: "garra");
                    yield return "wait 2";
                    Fell(g);
                    foreach (string c in WaitFor("Nueva especie: ", 20)) yield return c;
                }
                run.Play(Script());

                // «…sueltan +30% de chatarra» (the kill's scrap is rounded at random).
                Assert.InRange(night, day * 1.3f - 2f, day * 1.3f + 2f);
                // «Alfa de zona 5».
                Assert.Equal(5, merits);
                Shows(run.Screen(), "Nueva especie: Garra Solar  → bestiario +");
            }
        }

        [Fact]
        public void TamingFillsTheGarageThatTheTownBuilt()
        {
            using (var run = new GameRun())
            {
                var p = Saved();
                for (int i = 1; i < 8; i++) p.beasts.Add(new BeastData { uid = "x" + i, speciesId = "colmillo", level = 5, hpFraction = 1f });
                // «Garaje ampliado»: room for 10.
                p.town = new[] { 1, 0, 0, 0, 0, 0 };
                Save(run, p);
                bool tamed = false;
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    BeastController w = Wild(5, ahead: 12f);
                    yield return "wait 2";
                    while (w.IsAlive && !w.Weakened) w.TakeDamage(w.stats.maxHp * 0.05f, w.transform.position, Gm.Deployed);
                    yield return "hold T";
                    foreach (string c in Until(() => Said(Gm, "¡Domé a"), 600)) yield return c;
                    tamed = Said(Gm, "¡Domé a Colmillo Nv 5! Ya está en el hangar (9/10).");
                    yield return "release T";
                }
                run.Play(Script());

                Assert.True(tamed, Gm.SpeechText + " / " + string.Join(" / ", Gm.Toasts.Select(t => t.text)));
                Assert.Equal(9, PlayerSteps.Saved(run).beasts.Count);
            }
        }
    }
}
