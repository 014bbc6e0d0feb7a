using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MecaBestias.Tests
{
    /// <summary>
    /// Runs the game in-process through the player, with its own data folder (MB_DATA) and the
    /// player's commands, and reads back what the screen showed and what was saved.
    /// </summary>
    public sealed class GameRun : IDisposable
    {
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "mb-test-" + Guid.NewGuid().ToString("N"));
        public string Output { get; private set; } = "";

        public GameRun(bool chooseSpanish = true)
        {
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("MB_DATA", DataDir);
            Environment.SetEnvironmentVariable("MB_SERVER", null);
            // A language already chosen, so the game goes straight to the title.
            Engine.Reset();
            if (chooseSpanish) { PlayerPrefs.SetInt(L.PrefKey, 0); PlayerPrefs.Save(); }
        }

        /// <summary>The phase a full-version build has, set behind the demo gate (Content's cached phase).</summary>
        public static void SetPhase(int phase)
        {
            Type c = typeof(Content);
            c.GetField("cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, phase);
            c.GetField("demo", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        /// <summary>Starts the game, runs the commands (a quit is added at the end) and keeps what it printed.</summary>
        public string Play(params string[] commands) => Play((IEnumerable<string>)commands);

        /// <summary>
        /// The same with a script that is read one command at a time, as the player asks for it, so
        /// a test can look at the game between two commands and decide the next (e.g. aim at a beast).
        /// </summary>
        public string Play(IEnumerable<string> script)
        {
            var w = new StringWriter();
            Player.Program.Run(new ScriptReader(script.Concat(new[] { "quit" })), w);
            Output = w.ToString();
            return Output;
        }

        /// <summary>Hands the player one command a line, pulled from the script only when it is read.</summary>
        sealed class ScriptReader : TextReader
        {
            readonly IEnumerator<string> lines;
            public ScriptReader(IEnumerable<string> script) { lines = script.GetEnumerator(); }
            public override string ReadLine() => lines.MoveNext() ? lines.Current : null;
        }

        /// <summary>
        /// Starts the player as its own process with command-line flags (the game reads them from
        /// the process's arguments), feeds it the input and returns what it printed.
        /// </summary>
        public string Launch(string input, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment["MB_DATA"] = DataDir;
            using (Process p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                Output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Output += err.Result;
            }
            return Output;
        }

        /// <summary>The lines of the n-th `screen` command's block (from the end when n is negative).</summary>
        public List<string> Screen(int n = -1)
        {
            var blocks = new List<List<string>>();
            List<string> cur = null;
            foreach (string l in Output.Split('\n').Select(s => s.TrimEnd('\r')))
            {
                if (l.StartsWith("--- screen")) { cur = new List<string>(); continue; }
                if (l == "---" && cur != null) { blocks.Add(cur); cur = null; continue; }
                cur?.Add(l);
            }
            return blocks[n < 0 ? blocks.Count + n : n];
        }

        public void Dispose()
        {
            SetPhaseOff();
            Environment.SetEnvironmentVariable("MB_DATA", null);
            Environment.SetEnvironmentVariable("MB_SERVER", null);
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }

        static void SetPhaseOff()
        {
            typeof(Content).GetField("cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
        }
    }
}
