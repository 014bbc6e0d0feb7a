/*
 * Starts the game's built-in scripted runs through their command-line flags and checks what they
 * leave behind: a result file, screenshots, a log shared between processes, or console output.
 * Each test opens a GameRun, calls Launch with a script (often empty) and flags, then reads files
 * under the run's DataDir. Launch blocks until that process ends, so the single-instance test runs
 * its first start on a background task. It then ends that start by killing its process id before
 * awaiting the task. Readme searches parent folders so that failures the README names are
 * accepted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MecaBestias.Tests
{
    /// <summary>The game's own scripted runs, each started from its command-line flag.</summary>
    public class ScriptedRunTests
    {
        /// <summary>The project's README, which names the FALLAs that are left and why: above the
        /// test's output folder, or above this source file when the output is built elsewhere.</summary>
        static string Readme([CallerFilePath] string source = "")
        {
            // Tries the build output folder first and then the folder of this source file. From
            // each, it walks up through every parent and returns the first README.md it finds.
            foreach (string start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) })
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (File.Exists(Path.Combine(d.FullName, "README.md"))) return File.ReadAllText(Path.Combine(d.FullName, "README.md"));
            // Reached only when neither chain of parents holds a README.md.
            throw new FileNotFoundException("README.md");
        }

        [Fact]
        public void NewPlayerRunFailsOnlyWhatTheReadmeNames()
        {
            using (var run = new GameRun())
            {
                string dir = Path.Combine(run.DataDir, "nuevo");
                run.Launch("", "-mbnuevo", dir);
                string[] lines = File.ReadAllLines(Path.Combine(dir, "resultado.txt"));
                // 8 is the length of "] FALLA ", so a line such as "[x] FALLA foo bar" yields "foo
                // bar", the text later looked up in the README.
                List<string> fails = lines.Where(l => l.Contains("] FALLA ")).Select(l => l.Substring(l.IndexOf("] FALLA ") + 8)).ToList();
                // The first line summarises the count, e.g. two failures must read "RESULTADO: 2
                // FALLA(S)".
                Assert.Equal(fails.Count == 0 ? "RESULTADO: TODO BIEN" : "RESULTADO: " + fails.Count + " FALLA(S)", lines[0]);
                // At least 80 passed steps guard against a run that ends early with few or no
                // failures.
                Assert.True(lines.Count(l => l.Contains("] OK ")) >= 80, "the run stopped early:\n" + string.Join("\n", lines));
                string readme = Readme();
                Assert.All(fails, f => Assert.Contains(f, readme));
            }
        }

        [Fact]
        public void ShotRunWritesItsCapturesAndCallsThemBlack()
        {
            using (var run = new GameRun())
            {
                string dir = Path.Combine(run.DataDir, "shot");
                run.Launch("", "-mbshot", dir);
                string[] lines = File.ReadAllLines(Path.Combine(dir, "resultado.txt"));
                // The quality levels are the project's settings, walked from the highest down.
                Assert.Equal("calidades: Performant, Balanced, High Fidelity · inicial=Balanced", lines[0]);
                string[] shots = { "titulo", "creditos", "juego_calidad_2_High Fidelity", "juego_calidad_1_Balanced", "juego_calidad_0_Performant" };
                // One header line plus one line per capture, so here exactly six lines.
                Assert.Equal(shots.Length + 1, lines.Length);
                for (int i = 0; i < shots.Length; i++)
                {
                    // lines[i + 1] skips the header, keeping each capture line in the same order
                    // as the shots array.
                    Assert.StartsWith(shots[i] + ": brillo promedio ", lines[i + 1]);
                    Assert.EndsWith("← NEGRA", lines[i + 1]);
                    Assert.True(new FileInfo(Path.Combine(dir, shots[i] + ".png")).Length > 0);
                }
            }
        }

        [Fact]
        public async Task SecondStartClosesItselfWhileTheFirstRuns()
        {
            using (var run = new GameRun())
            {
                string log = Path.Combine(run.DataDir, "unica.log");
                // The first start runs on (a long wait) until this test ends it by its id.
                Task first = Task.Run(() => run.Launch("wait 100000\nquit\n", "-mbunica", log));
                // Waits up to 60 s for the first start to log its pid, since it runs concurrently
                // and may not have written yet.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllText(log).Contains(" PRIMERA pid "), 60000));
                // Takes the text after " PRIMERA pid " as that process's id.
                int firstPid = int.Parse(File.ReadAllText(log).Split(" PRIMERA pid ")[1].Trim());

                // A plain second start, which the log shows closing itself because the first is
                // open.
                run.Launch("", "-mbunica", log);
                // -mbvarias leaves sibling windows alone: that start runs to its title.
                string sibling = run.Launch("wait 30\nscreen\nquit\n", "-mbunica", log, "-mbvarias");
                // Read before Kill, so it records whether the first start was still running
                // through both later starts.
                bool firstRan = !Process.GetProcessById(firstPid).HasExited;
                Process.GetProcessById(firstPid).Kill();
                // Awaiting after the kill lets Launch return before the run is disposed.
                await first;

                string[] notes = File.ReadAllLines(log);
                // Exactly three notes: the first start's pid, then the second start's two. The
                // -mbvarias start adds none.
                Assert.Equal(3, notes.Length);
                Assert.Contains(" YA ABIERTA pid " + firstPid + " · ventana no encontrada · se cierra esta (pid ", notes[1]);
                Assert.EndsWith(" cerrando (antes de cargar la escena)", notes[2]);
                Assert.Contains("[button] Nueva partida", sibling);
                Assert.True(firstRan);
            }
        }

        [Fact]
        public void SecondVideoBatchWarnsAndQuits()
        {
            using (var run = new GameRun())
            {
                string dir = Path.Combine(run.DataDir, "video");
                string output = run.Launch("", "-mbvideo", "-mbvideo-tanda2", "-mbvideo-out", dir);
                Assert.Contains("[Warning] [VideoTour] la segunda tanda no está en esta compilación", output);
                // Directory.GetFiles throws if the folder is missing, so this also requires the
                // run to have created it, yet written nothing into it.
                Assert.Empty(Directory.GetFiles(dir));
            }
        }
    }
}
