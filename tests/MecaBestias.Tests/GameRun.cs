using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MecaBestias;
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
        public string Play(params string[] commands)
        {
            var w = new StringWriter();
            Player.Program.Run(new StringReader(string.Join("\n", commands.Concat(new[] { "quit" })) + "\n"), w);
            Output = w.ToString();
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
