// Stands in for Unity's player executable: it does the host's part and no more. It runs the game
// assembly's [RuntimeInitializeOnLoadMethod] methods in Unity's order, loads "the scene" (the one
// GameObject holding GameBootstrap), then runs the frames, taking the player's commands from
// standard input, until Application.Quit or the `quit` command.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace MecaBestias.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A terminal gets its commands as they are typed while the frames run on; piped input
            // is read one command at a time, so a run is the same every time.
            if (Console.IsInputRedirected) return Run(Console.In, Console.Out);
            var queue = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) queue.Add(line);
                queue.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            return Run(null, Console.Out, queue);
        }

        /// <summary>Starts the game and runs it on these commands (tests run it in-process).</summary>
        public static int Run(TextReader input, TextWriter output) => Run(input, output, null);

        static int Run(TextReader input, TextWriter output, BlockingCollection<string> live)
        {
            Engine.Reset();
            Engine.Output = s => { lock (output) output.WriteLine(s); };
            Assembly game = typeof(GameBootstrap).Assembly;
            Boot(game, RuntimeInitializeLoadType.SubsystemRegistration);
            Boot(game, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            Boot(game, RuntimeInitializeLoadType.BeforeSplashScreen);
            Boot(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            // The scene: one object holding GameBootstrap with its field defaults.
            new GameObject("GameBootstrap").AddComponent<GameBootstrap>();
            Boot(game, RuntimeInitializeLoadType.AfterSceneLoad);

            bool ended = false;
            while (!Engine.QuitRequested)
            {
                string line = null;
                if (!ended)
                {
                    if (live != null) { if (!live.TryTake(out line)) ended = live.IsCompleted; }
                    else if ((line = input.ReadLine()) == null) ended = true;
                }
                if (line == null) { Engine.RunFrame(); continue; }
                if (!Command(line.Trim(), output)) break;
            }
            Engine.Quit();
            output.Flush();
            return 0;
        }

        /// <summary>One command of the player's hands; false when it closes the window.</summary>
        static bool Command(string line, TextWriter output)
        {
            if (line.Length == 0 || line.StartsWith("#")) return true;
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp);
            switch (verb)
            {
                case "quit":
                    return false;
                case "wait":
                    int n;
                    if (!int.TryParse(line.Substring(sp + 1).Trim(), out n)) n = 1;
                    for (int i = 0; i < n && !Engine.QuitRequested; i++) Engine.RunFrame();
                    return true;
                case "screen":
                    lock (output)
                    {
                        output.WriteLine("--- screen (frame " + Time.frameCount + ")");
                        foreach (string s in GUIHost.ScreenLines()) output.WriteLine(s);
                        output.WriteLine("---");
                    }
                    return true;
                case "click":
                case "type":
                    GUIHost.Command(line);
                    break;
                case "key": case "hold": case "release": case "mouse": case "lmb": case "rmb": case "scroll":
                    UnityEngine.InputSystem.InputHost.Command(line);
                    break;
                default:
                    lock (output) output.WriteLine("unknown command: " + line);
                    return true;
            }
            Engine.RunFrame();
            return true;
        }

        /// <summary>The game's [RuntimeInitializeOnLoadMethod] methods of one stage, as Unity calls them.</summary>
        static void Boot(Assembly game, RuntimeInitializeLoadType stage)
        {
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Type t in game.GetTypes())
                foreach (MethodInfo m in t.GetMethods(all))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || a.loadType != stage) continue;
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Engine.Output("Exception: " + e.InnerException); }
                }
        }
    }
}
