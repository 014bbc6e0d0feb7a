using System.IO;
using Xunit;

namespace MecaBestias.Tests
{
    /// <summary>The first screens of the start: loading, and the language picker on a first start.</summary>
    public class LanguageTests
    {
        static string Prefs(GameRun run) => File.ReadAllText(Path.Combine(run.DataDir, "playerprefs.json"));

        static bool Loading(string line) => line == "[label] Cargando el mundo…" || line == "[label] Loading the world…";

        [Fact]
        public void TheFirstStartShowsThePickerBeforeTheTitle()
        {
            // English is picked in a process of its own: the game's tables keep the language they
            // were first made in for as long as the process lives, and the tests share one.
            using (var run = new GameRun(chooseSpanish: false))
            {
                run.Launch("wait 30\nscreen\nclick English\nwait 30\nscreen\nquit\n");
                var picker = run.Screen(0);
                Assert.Contains("[label] Elige tu idioma · Choose your language", picker);
                Assert.Contains("[button] Español", picker);
                Assert.Contains("[button] English", picker);
                Assert.Contains(picker, Loading);
                // The world waits for the choice: no title yet.
                Assert.DoesNotContain(picker, l => l.Contains("Nueva partida") || l.Contains("New game"));
                var title = run.Screen(1);
                Assert.Contains("[button] New game", title);
                Assert.DoesNotContain("[button] Español", title);
                Assert.DoesNotContain(title, Loading);
            }
        }

        [Fact]
        public void AClickPicksAndSavesTheLanguageAndTheNextStartGoesStraightOn()
        {
            using (var run = new GameRun(chooseSpanish: false))
            {
                run.Play("wait 30", "click Español", "wait 30", "screen");
                Assert.Contains("[button] Nueva partida", run.Screen());
                Assert.Contains("\"mb_lang\": 0", Prefs(run));

                run.Play("wait 30", "screen");
                var s = run.Screen();
                Assert.DoesNotContain("[label] Elige tu idioma · Choose your language", s);
                Assert.Contains("[button] Nueva partida", s);
                Assert.False(L.En);
            }
        }

        [Fact]
        public void MblangEnSkipsThePicker()
        {
            using (var run = new GameRun(chooseSpanish: false))
            {
                run.Launch("wait 30\nscreen\nquit\n", "-mblang", "en");
                var s = run.Screen();
                Assert.DoesNotContain("[label] Elige tu idioma · Choose your language", s);
                Assert.Contains("[button] New game", s);
                // Forced from outside, nothing is chosen for the next start.
                Assert.DoesNotContain("mb_lang", Prefs(run));
            }
        }
    }
}
