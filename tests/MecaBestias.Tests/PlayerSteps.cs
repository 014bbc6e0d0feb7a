using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace MecaBestias.Tests
{
    /// <summary>
    /// What the player does with their hands that more than one test needs: starting from the
    /// title, walking (or driving the piloted beast) somewhere, aiming and fighting, and the saved
    /// game written before the start and read after it.
    /// </summary>
    internal static class PlayerSteps
    {
        static GameManager Gm => GameManager.Instance;

        // ============================ The saved game ============================

        /// <summary>A profile with one bought Colmillo, the active beast, as a purchase leaves it.</summary>
        public static PlayerProfile ProfileWithBeast()
        {
            var p = new PlayerProfile { version = GameVersion.SaveFormat };
            p.beasts.Add(new BeastData { uid = "b1", speciesId = "colmillo", level = 1, hpFraction = 1f });
            p.boughtSpecies.Add("colmillo");
            p.activeBeastUid = "b1";
            // With the achievement the first beast earns already paid.
            p.achievements.Add("primera");
            return p;
        }

        /// <summary>
        /// Awakened beasts of this species and level with top parts and homing missiles, which take
        /// long play: b0 the active one and `party` more its companions.
        /// </summary>
        public static void AddTopBeasts(PlayerProfile p, string species, int level, int party)
        {
            for (int i = 0; i <= party; i++)
            {
                p.beasts.Add(new BeastData
                {
                    uid = "b" + i, speciesId = species, level = level, purity = 11, sync = 100f, evolved = true,
                    weaponId = "w_missile_4", armorId = "bastion", plateId = "p_5", engineId = "e_5", generatorId = "g_5"
                });
                if (i > 0) p.companionUids.Add("b" + i);
            }
            p.activeBeastUid = "b0";
        }

        /// <summary>Writes the saved game the next start reads.</summary>
        public static void Save(GameRun run, PlayerProfile p) =>
            File.WriteAllText(Path.Combine(run.DataDir, "perfil.json"), JsonUtility.ToJson(p));

        /// <summary>The saved game as the run left it.</summary>
        public static PlayerProfile Saved(GameRun run) =>
            JsonUtility.FromJson<PlayerProfile>(File.ReadAllText(Path.Combine(run.DataDir, "perfil.json")));

        /// <summary>
        /// The week for the tests of weekly things: next week, counted as the league counts them
        /// (whole weeks from Monday 1 January 2024, UTC). A save's clock mark holds the game's
        /// clock in its middle (<see cref="MidWeek"/>), ahead of the machine's time, so the week
        /// can't turn mid-test.
        /// </summary>
        public static readonly int Week = (int)((DateTime.UtcNow - LeagueStart).TotalDays / 7d) + 1;
        public static DateTime LeagueStart => new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static DateTime MidWeek => LeagueStart.AddDays(Week * 7 + 3.5);

        // ============================ What the player sees ============================

        public static void Shows(List<string> screen, string text) => Assert.Contains(screen, l => l.Contains(text));

        public static void DoesNotShow(List<string> screen, string text) => Assert.DoesNotContain(screen, l => l.Contains(text));

        /// <summary>The number in the first screen line that matches the pattern's group 1.</summary>
        public static int Number(List<string> screen, string pattern)
        {
            foreach (string l in screen)
            {
                Match m = Regex.Match(l, pattern);
                if (m.Success) return int.Parse(m.Groups[1].Value.Replace(",", ""));
            }
            throw new Xunit.Sdk.XunitException("no line matches " + pattern + " in:\n" + string.Join("\n", screen));
        }

        /// <summary>The hangar's credits («Créditos  5,200»).</summary>
        public static int Money(List<string> screen) =>
            int.Parse(screen.Single(l => l.StartsWith("[label] Créditos  ")).Substring(18).Replace(",", ""));

        public static bool Toasting(GameManager gm, string text) => gm.Toasts.Any(t => t.text.Contains(text));

        public static bool Said(GameManager gm, string text) => gm.SpeechText != null && gm.SpeechText.StartsWith(text) && Time.time < gm.SpeechUntil;

        // ============================ Scripts from the title ============================

        public static IEnumerable<string> Join(params IEnumerable<string>[] parts) => parts.SelectMany(p => p);

        /// <summary>Lets frames run until done, at most this many.</summary>
        public static IEnumerable<string> Until(Func<bool> done, int frames)
        {
            for (int f = 0; f < frames && !done(); f += 10) yield return "wait 10";
        }

        /// <summary>A new game from the title after `wait` frames, then `after` frames run.</summary>
        public static IEnumerable<string> NewGame(int wait, int after)
        {
            yield return "wait " + wait;
            yield return "click Nueva partida";
            yield return "wait " + after;
        }

        /// <summary>Continues the saved game from the title after `wait` frames, then `after` frames run.</summary>
        public static IEnumerable<string> Continue(int wait, int after)
        {
            yield return "wait " + wait;
            yield return "click Continuar";
            yield return "wait " + after;
        }

        /// <summary>Continues the saved game from the title, as soon as the world is built.</summary>
        public static IEnumerable<string> Continue()
        {
            for (int f = 0; f < 600 && (GameManager.Instance == null || GameManager.Instance.World == null); f += 5)
                yield return "wait 5";
            yield return "wait 2";
            yield return "click Continuar";
            yield return "wait 30";
        }

        /// <summary>Calls the beast from the pad (C) and gets on (F), letting frames run after each.</summary>
        public static IEnumerable<string> CallAndBoard(int called, int boarded)
        {
            yield return "key C";
            yield return "wait " + called;
            yield return "key F";
            yield return "wait " + boarded;
        }

        /// <summary>Continues the saved game, calls the beast from the pad (C) and gets on (F).</summary>
        public static IEnumerable<string> Board() => Join(Continue(), CallAndBoard(10, 5));

        /// <summary>From the title: a new game, then on foot to the hangar's terminal and E.</summary>
        public static IEnumerable<string> NewGameToHangar() => Join(NewGame(60, 5), OpenHangar());

        /// <summary>From the title: Continuar, then on foot to the hangar's terminal and E.</summary>
        public static IEnumerable<string> ContinueToHangar() => Join(Continue(60, 5), OpenHangar());

        static IEnumerable<string> OpenHangar()
        {
            foreach (string c in GoTo(() => Gm.World.terminalPos, 3f)) yield return c;
            yield return "key E";
            yield return "wait 3";
        }

        /// <summary>Continues the saved game, goes to the commander, E, takes the reward and looks.</summary>
        public static IEnumerable<string> RewardFromCommander()
        {
            foreach (string c in Continue()) yield return c;
            foreach (string c in Go(Gm.Missions.CommanderPos, 2.5f, 600)) yield return c;
            yield return "key E";
            yield return "wait 2";
            yield return "click Recibir recompensa";
            yield return "wait 2";
            yield return "screen";
        }

        /// <summary>
        /// Waits (a second at a time, for at most `seconds`) until a notice or the radio shows the
        /// text, then looks at the screen: notices take turns two at a time, so after a fight a
        /// reward's notice comes after those of the last kills.
        /// </summary>
        public static IEnumerable<string> WaitFor(string text, int seconds)
        {
            var gm = GameManager.Instance;
            for (int i = 0; i < seconds; i++)
            {
                if (gm.Toasts.Any(t => t.text.Contains(text)) || (gm.SpeechText ?? "").Contains(text)) break;
                yield return "wait 60";
            }
            yield return "screen";
        }

        // ============================ Moving and aiming ============================

        /// <summary>
        /// Turns the camera to the point and holds W until the player is within reach of it (on
        /// the flat), or until arrived says so.
        /// </summary>
        public static IEnumerable<string> GoTo(Func<Vector3> target, float reach, Func<bool> arrived = null, int maxSteps = 150)
        {
            for (int i = 0; i < maxSteps; i++)
            {
                Vector3 d = target() - Gm.PlayerPosition;
                d.y = 0f;
                if (d.magnitude < reach || (arrived != null && arrived())) break;
                Gm.Cam.yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                yield return "hold W";
                yield return "wait 10";
            }
            yield return "release W";
        }

        static string F(float v, string format = null) => v.ToString(format, CultureInfo.InvariantCulture);

        static float Sens => GameManager.Instance.Cam.sensitivity * Settings.Sensitivity;

        /// <summary>
        /// The mouse move that turns the camera, and with it the way W goes, toward a point (its
        /// number written in this format, if given).
        /// </summary>
        public static string Face(Vector3 to, string format = null)
        {
            var gm = GameManager.Instance;
            Vector3 d = to - gm.PlayerPosition;
            return "mouse " + F(Mathf.DeltaAngle(gm.Cam.yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg) / Sens, format) + " 0";
        }

        /// <summary>Goes to a point (piloting or on foot): the camera turns to it and W and Shift are held.</summary>
        public static IEnumerable<string> Go(Vector3 to, float reach, int maxFrames)
        {
            var gm = GameManager.Instance;
            bool sprint = false;
            yield return "hold W";
            for (int f = 0; f < maxFrames; f += 5)
            {
                Vector3 d = to - gm.PlayerPosition;
                d.y = 0f;
                if (d.magnitude < reach) break;
                // Full speed only far from it, or a big beast circles round the point.
                if ((d.magnitude > 40f) != sprint)
                {
                    sprint = !sprint;
                    yield return (sprint ? "hold" : "release") + " LeftShift";
                }
                yield return Face(to);
                // Close by, a beast that faces away stops first: on the run it only circles.
                if (d.magnitude < 20f && gm.Piloting && Vector3.Angle(gm.Deployed.transform.forward, d) > 60f)
                {
                    yield return "release W";
                    yield return "wait 20";
                    yield return "hold W";
                }
                yield return "wait 5";
            }
            yield return "release W";
            if (sprint) yield return "release LeftShift";
        }

        /// <summary>
        /// Goes to a point outside the town through the wall's gate (north, east or west: the
        /// hangar stands before the south one) that faces it.
        /// </summary>
        public static IEnumerable<string> GoOut(Vector3 to, float reach, int maxFrames)
        {
            var gm = GameManager.Instance;
            Vector3 c = gm.World.townCenter, d = to - c;
            float toward = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float gate = new[] { 0f, 90f, 270f }.OrderBy(g => Mathf.Abs(Mathf.DeltaAngle(g, toward))).First() * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Sin(gate), 0f, Mathf.Cos(gate));
            foreach (string s in Go(c + dir * 40f, 4f, 600)) yield return s;
            foreach (string s in Go(c + dir * 70f, 4f, 600)) yield return s;
            foreach (string s in Go(to, reach, maxFrames)) yield return s;
        }

        /// <summary>With W held: steer toward a point until it is within reach (on the ground plane).</summary>
        public static IEnumerable<string> DriveTo(GameManager gm, Func<Vector3> at, float reach, int steps = 300)
        {
            for (int i = 0; i < steps; i++)
            {
                Vector3 d = at() - gm.PlayerPosition;
                d.y = 0f;
                if (d.magnitude < reach) yield break;
                yield return Face(at(), "F1");
                yield return "wait 6";
            }
        }

        /// <summary>The living wild beast nearest the player that `which` picks.</summary>
        public static BeastController Nearest(Func<BeastController, bool> which)
        {
            var gm = GameManager.Instance;
            return gm.Spawner.All().Where(b => b.IsAlive && b.team == Team.Wild && which(b))
                .OrderBy(b => (b.transform.position - gm.PlayerPosition).sqrMagnitude).FirstOrDefault();
        }

        /// <summary>
        /// Aims the camera at a beast (mouse moves) and fires (left button) until it falls, walking
        /// up to it while it is farther than `reach`; `key`, if given, is pressed once a second.
        /// </summary>
        public static IEnumerable<string> Fight(BeastController t, int maxFrames, string key = null, float reach = 70f)
        {
            var gm = GameManager.Instance;
            bool walking = false;
            for (int f = 0; f < maxFrames && t != null && t.IsAlive && gm.Deployed != null; f += 4)
            {
                bool far = (t.transform.position - gm.PlayerPosition).magnitude > reach;
                if (far != walking)
                {
                    walking = far;
                    yield return far ? "hold W" : "release W";
                }
                Vector3 d = AimAssist.Chest(t) - Camera.main.transform.position;
                float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
                yield return "mouse " + F(Mathf.DeltaAngle(gm.Cam.yaw, yaw) / Sens) + " " + F((gm.Cam.pitch - pitch) / Sens);
                yield return "lmb";
                yield return key != null && f % 60 == 0 ? "key " + key : "wait 1";
                yield return "wait 1";
            }
            if (walking) yield return "release W";
        }

        /// <summary>
        /// Shoots at a beast until it falls (or the pilot's own beast does): W closes in while it
        /// is farther than 45 m, and Q raises the coloso's wall, a shield, every four seconds.
        /// After each shot <paramref name="step"/>, if any, looks at the game.
        /// </summary>
        public static IEnumerable<string> Fight(GameManager gm, BeastController foe, Action step = null)
        {
            bool closing = false;
            for (int i = 0; i < 2000 && foe.IsAlive && gm.Deployed != null; i++)
            {
                if (i % 120 == 0) yield return "key Q";
                Vector3 d = foe.transform.position - gm.PlayerPosition;
                d.y = 0f;
                if (d.magnitude > 45f != closing)
                {
                    closing = !closing;
                    yield return closing ? "hold W" : "release W";
                }
                yield return Face(foe.transform.position, "F1");
                yield return "lmb";
                step?.Invoke();
            }
            if (closing) yield return "release W";
        }
    }
}
