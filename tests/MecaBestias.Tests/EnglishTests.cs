using Xunit;

namespace MecaBestias.Tests
{
    /// <summary>The game in English (Resources/Lang/en.txt), and back to Spanish.</summary>
    public class EnglishTests
    {
        [Fact]
        public void EnglishReadsOnTitleOptionsAndHangarAndSpanishComesBack()
        {
            // No language saved yet: -mblang en forces English, and in the options the player picks
            // Español for the next start.
            using (var run = new GameRun(false))
            {
                run.Launch("wait 30\nscreen\nclick Options\nwait 5\nclick Language\nwait 5\nscreen\nclick Done\n" +
                           "click New game\nwait 10\nhold W\nwait 300\nrelease W\nkey E\nwait 30\nscreen\nquit\n",
                           "-mblang", "en");
                var title = run.Screen(0);
                Assert.Contains("[button] ►  Play", title);
                Assert.Contains("[button] New game", title);
                Assert.Contains("[button] Options", title);
                var options = run.Screen(1);
                Assert.Contains("[label] OPTIONS", options);
                Assert.Contains("[label] Master volume", options);
                Assert.Contains("[button] Language / Idioma: Español  ►", options);
                Assert.Contains("[label] Restart the game to apply / Reinicia el juego para aplicarlo", options);
                var hangar = run.Screen(2);
                foreach (string tab in new[] { "Garage & party", "Gear", "Upgrade", "Forge", "Dealership", "Commander", "Rank & Academies", "Town", "Arena & League", "Records", "Shadow Shop" })
                    Assert.Contains("[button] " + tab, hangar);
                Assert.Contains("[label] Fang  Wolf · quadruped", hangar);

                // The next start, without the flag, reads the choice saved in the options.
                run.Play("wait 30", "screen", "click Opciones", "wait 5", "screen");
                Assert.Contains("[button] ►  Jugar", run.Screen(0));
                Assert.Contains("[button] Nueva partida", run.Screen(0));
                Assert.Contains("[label] OPCIONES", run.Screen(1));
                Assert.Contains("[button] Idioma / Language: Español  ►", run.Screen(1));
            }
        }
    }
}
