/*
 * Runs timed races on four generated circuits and turns finishing times into medals, prizes and
 * per-track records kept in the player profile. Update waits until the GameManager has a world and
 * profile, builds every track once, then each frame finds which start pad the piloted unit is
 * near. StartNearest spawns the gate rings and a countdown. Later frames advance a gate index as
 * gates are reached, add a finish ring at gate 0 after the last gate, and call Finish, which pays
 * out and saves. Cancel and Abort skip payment and only tear the rings down through Clear.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // Races. Each track is a circuit of ten gates laid along a closed loop.
    // Step on the green pad at a start and a countdown runs; pass every gate in
    // order and then the first one again, and your time becomes a medal.
    // Each medal tier pays its prize once. A personal best is kept per track.
    [System.Serializable]
    public class RaceRecord
    {
        public int track;
        public int medal;          // best medal earned here: 0 none, 1 bronze, 2 silver, 3 gold
        public float best = -1f;   // fastest time in seconds; -1 = none yet
    }

    public class RaceSystem : MonoBehaviour
    {
        public static readonly string[] Names = { L.T("Circuito de la Pradera"), L.T("Dunas de Ámbar"), L.T("Ruta de la Ceniza"), L.T("Pista Glaciar") };
        public const int Checkpoints = 10;
        static readonly float[] MedalSpeed = { 0f, 15f, 19f, 23f };   // m/s needed for each medal
        static readonly string[] MedalNames = { L.T("sin medalla"), L.T("BRONCE"), L.T("PLATA"), L.T("ORO") };
        static readonly Color[] MedalColors = { Color.gray, new Color(0.8f, 0.5f, 0.25f), new Color(0.8f, 0.82f, 0.88f), new Color(1f, 0.82f, 0.25f) };

        bool built;
        /// <summary>
        /// Indexed by track number 0–3, matching the four Names entries; filled once by Build and
        /// read by every race method afterwards.
        /// </summary>
        readonly List<Vector3>[] tracks = new List<Vector3>[4];
        readonly float[] lengths = new float[4];
        readonly Transform[] starts = new Transform[4];

        public int Track { get; private set; } = -1;
        public int NearStart { get; private set; } = -1;
        public bool Active { get; private set; }
        /// <summary>
        /// Stays 0 during the countdown, so the clock starts at the "go" moment rather than when
        /// the race was requested.
        /// </summary>
        public float Elapsed => Active && countdown <= 0f ? Time.time - startTime : 0f;
        /// <summary>
        /// Index of the gate to pass next: 0–9 are the ten gates, 10 means heading back to gate 0
        /// to finish, and 11 triggers Finish.
        /// </summary>
        int next;
        float startTime, countdown;
        readonly List<GameObject> rings = new List<GameObject>();

        public bool StartPos(int t, out Vector3 p)
        {
            p = Vector3.zero;
            // Returns false until Build has run.
            if (!built || starts[t] == null) return false;
            p = starts[t].position; return true;
        }

        // the circuit: gates on an ellipse around a centre point, jittered and closed
        void Build(GameManager gm)
        {
            built = true;
            var w = gm.World;
            // A fixed seed makes every session produce the same four layouts, so saved best times
            // stay comparable between runs.
            var rng = new System.Random(1234);
            for (int t = 0; t < 4; t++)
            {
                Vector3 c;
                // Track 0 sits 150 m from the town centre on the side away from the first ruin;
                // the others sit 320 m from the origin, in the direction of ruin t-1 turned 30
                // degrees.
                if (t == 0) { var o = -(w.ruins[0] - w.townCenter); o.y = 0; c = w.townCenter + o.normalized * 150f; }
                else { var o = w.ruins[t - 1]; o.y = 0; float a = Mathf.Atan2(o.x, o.z) * Mathf.Rad2Deg - 30f; c = new Vector3(Mathf.Sin(a * Mathf.Deg2Rad) * 320f, 0, Mathf.Cos(a * Mathf.Deg2Rad) * 320f); }
                var pts = new List<Vector3>();
                // Ellipse radii of 75–100 m and 55–80 m with a random yaw, drawn in a fixed order
                // from the seeded generator.
                float rx = 75f + (float)rng.NextDouble() * 25f, rz = 55f + (float)rng.NextDouble() * 25f; float rot = (float)rng.NextDouble() * 360f;
                for (int i = 0; i < Checkpoints; i++)
                {
                    float a = i * Mathf.PI * 2f / Checkpoints;
                    // Scales each gate's distance from the centre by a factor between 0.825 and
                    // 1.175.
                    float jit = 1f + ((float)rng.NextDouble() - 0.5f) * 0.35f;
                    Vector3 p = c + Quaternion.Euler(0, rot, 0) * new Vector3(Mathf.Sin(a) * rx * jit, 0, Mathf.Cos(a) * rz * jit);
                    p.x = Mathf.Clamp(p.x, -510f, 510f); p.z = Mathf.Clamp(p.z, -510f, 510f);
                    // Lifts gates over water to 0.5 m above the water level when the ground is
                    // lower.
                    p.y = Mathf.Max(gm.GroundHeight(p), w.waterLevel + 0.5f);
                    pts.Add(p);
                }
                tracks[t] = pts;
                // Sums all ten legs, including gate 9 back to gate 0, because the race closes the
                // loop; MedalTime divides this total.
                float len = 0; for (int i = 0; i < Checkpoints; i++) len += Vector3.Distance(pts[i], pts[(i + 1) % Checkpoints]);
                lengths[t] = len;

                var go = new GameObject("SalidaCarrera_" + t).transform;
                // The pad is 12 m behind gate 0, on the side away from gate 1, so a racer leaving
                // the pad heads straight into the first gate.
                var sp = pts[0] + (pts[0] - pts[1]).normalized * 12f; sp.y = gm.GroundHeight(sp); go.position = sp;
                var white = Mats.Glow(new Color(1f, 1f, 1f), 2f);
                // start flag
                var poleMat = Mats.Solid(new Color(0.1f, 0.1f, 0.12f), 0.15f, 0.3f);
                var pole = Shapes.Make(PrimitiveType.Cylinder, go, new Vector3(0, 4f, 0), new Vector3(0.3f, 4f, 0.3f), poleMat);
                bool mesh = MeshyWorld.Put(go, "e_bandera_salida", MeshyWorld.Fit.Height, new Bounds(new Vector3(2.3f, 4.1f, 0f), new Vector3(6.4f, 8.2f, 2.4f)), 180f, 1f) != null;
                if (mesh) MeshyWorld.Hide(pole);
                for (int s = 0; s < 4; s++)   // a checkered banner (also the no-mesh fallback)
                {
                    // A 2×2 grid where s 0 and 3 are white and s 1 and 2 use the pole material,
                    // giving a diagonal checker.
                    var cloth = Shapes.Make(PrimitiveType.Cube, go, new Vector3(1.2f + (s % 2) * 0.8f, 7.4f - (s / 2) * 0.8f, 0), new Vector3(0.8f, 0.8f, 0.06f), s % 3 == 0 ? white : poleMat);
                    if (mesh) MeshyWorld.Hide(cloth);
                }
                MeshyWorld.Pad(Shapes.Make(PrimitiveType.Cylinder, go, new Vector3(0, 0.1f, 0), new Vector3(7f, 0.15f, 7f), Mats.Glow(new Color(0.3f, 1f, 0.5f), 1.2f)), "e_plataforma_salida", 0.8f);
                starts[t] = go;
            }
        }

        void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.World == null || gm.Profile == null) return;
            if (!built) Build(gm);
            if (gm.InTitle) return;

            NearStart = -1;
            // Checks all four pads; if two overlap the highest track index wins. The distance is
            // horizontal only, with a reach of the unit's radius plus 6 m.
            if (!Active && gm.Piloting && gm.Deployed != null && !gm.InArena)
                for (int t = 0; t < 4; t++)
                {
                    var dp = gm.Deployed.transform.position - starts[t].position; dp.y = 0;
                    if (dp.magnitude < gm.Deployed.Radius + 6f) NearStart = t;
                }
            if (!Active) return;
            // Leaving the pilot seat, losing the deployed unit or entering the arena ends the race
            // without a result.
            if (!gm.Piloting || gm.Deployed == null || gm.InArena) { Cancel(gm, L.T("Carrera cancelada.")); return; }

            if (countdown > 0f)
            {
                float was = countdown; countdown -= Time.deltaTime;
                // A toast fires only when the rounded-up value drops: starting at 3.2, crossing
                // 3.0, 2.0 and 1.0 shows "3", "2" and "1"; crossing 0 shows the start message
                // instead.
                if (Mathf.CeilToInt(was) != Mathf.CeilToInt(countdown) && countdown > 0f) { gm.Toast(Mathf.CeilToInt(countdown).ToString(), 0.8f); Sfx.Play2D(Sfx.Click, 1f); }
                if (countdown <= 0f) { startTime = Time.time; gm.Toast(L.T("¡YA!"), 1f); Sfx.Play2D(Sfx.Special, 0.7f); }
                return;
            }
            foreach (var r in rings) if (r != null) r.transform.Rotate(0, 60f * Time.deltaTime, 0);
            var goal = tracks[Track][next % Checkpoints];
            // Vertical offset counts at 40%, so a 10 m height gap weighs like 4 m against the 9 m
            // plus radius reach.
            var d = gm.Deployed.transform.position - goal; d.y *= 0.4f;     // forgiving height
            if (d.magnitude < 9f + gm.Deployed.Radius)
            {
                // Rings were added in gate order, so the ring at position next is the one just
                // passed; at next 10 it is the finish ring.
                if (next < rings.Count && rings[next] != null) Destroy(rings[next]);
                next++;
                Sfx.Play2D(Sfx.Coin, 0.6f);
                // Reaching gate 9 makes next 10 and adds the finish ring at gate 0; passing gate 0
                // again makes next 11 and ends the race.
                if (next > Checkpoints) Finish(gm);
                else if (next == Checkpoints) ShowFinishRing();
            }
            // A race still running after 600 seconds is cancelled.
            if (Elapsed > 600f) Cancel(gm, L.T("Tiempo agotado."));
        }

        public string Prompt()
        {
            if (NearStart < 0 || Active) return null;
            // Record adds an empty entry to the profile when the track has none, so merely showing
            // the prompt can grow the races list.
            var rec = Record(GameManager.Instance.Profile, NearStart);
            return L.T("[E] Carrera: ") + Names[NearStart] + (rec.best > 0 ? L.T(" (récord ") + TimeText(rec.best) + ")" : "") + L.T("  ·  oro en ") + TimeText(MedalTime(NearStart, 3));
        }

        public void StartNearest()
        {
            var gm = GameManager.Instance;
            if (gm == null || NearStart < 0 || Active) return;
            // The first ring is drawn 15% larger to mark the start gate.
            Track = NearStart; Active = true; next = 0; countdown = 3.2f;
            var pts = tracks[Track];
            var glow = Mats.Glow(new Color(0.3f, 1f, 0.5f), 2.5f);
            for (int i = 0; i < Checkpoints; i++)
            {
                rings.Add(MakeRing(pts[i], glow, i == 0 ? 1.15f : 1f));
            }
            gm.Toast(Names[Track] + L.T(": pasa por los ") + Checkpoints + L.T(" aros en orden y vuelve al primero. Oro ") + TimeText(MedalTime(Track, 3)) + L.T(" · plata ") + TimeText(MedalTime(Track, 2)) + L.T(" · bronce ") + TimeText(MedalTime(Track, 1)), 6f);
        }
        GameObject MakeRing(Vector3 p, Material mat, float scale)
        {
            var root = new GameObject("Aro"); root.transform.position = p + Vector3.up * 5f;
            var paint = mat.HasProperty("_BaseColor") ? mat.GetColor("_BaseColor") : Color.white;
            if (MeshyWorld.PutGlow(root.transform, "e_aro_carrera", MeshyWorld.Fit.Height, new Bounds(Vector3.zero, new Vector3(12.8f, 12.8f, 0.6f) * scale), paint, 1.6f, 0f, 1f) != null)
                return root;
            for (int i = 0; i < 12; i++)   // no-mesh fallback: a hoop of twelve blocks
            {
                float ang = i * Mathf.PI * 2 / 12f;
                Shapes.Make(PrimitiveType.Cube, root.transform, new Vector3(Mathf.Sin(ang) * 6f * scale, Mathf.Cos(ang) * 6f * scale, 0), new Vector3(0.6f, 0.6f, 0.6f), mat);
            }
            return root;
        }
        void ShowFinishRing()
        {
            var gold = Mats.Glow(new Color(1f, 0.85f, 0.3f), 3f);
            rings.Add(MakeRing(tracks[Track][0], gold, 1.3f));
        }
        void Finish(GameManager gm)
        {
            float t = Elapsed; var rec = Record(gm.Profile, Track);
            int medal = 0;
            // Checks gold first and stops at the first tier whose time limit is met. At equal time
            // the better medal wins, because the test is less-than-or-equal.
            for (int m = 3; m >= 1; m--) if (t <= MedalTime(Track, m)) { medal = m; break; }
            bool pb = rec.best < 0 || t < rec.best;
            if (pb) rec.best = t;
            string rep = Names[Track] + ": " + TimeText(t) + " — " + MedalNames[medal] + (pb ? L.T(" · ¡NUEVO RÉCORD!") : "");
            if (medal > rec.medal)   // each tier earns its set of prizes once
            {
                // Going from bronze (1) to gold (3) pays tiers 2 and 3 only: credits for 800 and
                // 1200, scrap for 30 and 45, fragments for 2 and 3.
                for (int m = rec.medal + 1; m <= medal; m++)
                { gm.Profile.credits += Econ.Cr(400 * m); gm.Profile.scrap += Econ.Sc(15 * m); gm.Profile.fragments += Econ.Fr(m); }
                rep += L.T("  Premio de medalla.");
                rec.medal = medal;      // a better medal later pays only the tiers not yet earned
                gm.Profile.raceMedals++;
            }
            gm.Say(rep, 8f, true);
            if (medal > 0) { League.AddPoints(gm, 30 * medal, "carrera"); Guilds.Track(gm, Guilds.Task.Race, 1); }
            Sfx.Play2D(medal >= 3 ? Sfx.LevelUp : Sfx.Mission, 1f);
            Clear(); gm.Save();
        }
        void Cancel(GameManager gm, string why) { gm.Toast(why, 3f); Clear(); }
        void Clear()
        {
            Active = false; Track = -1;
            foreach (var r in rings) if (r != null) Destroy(r);
            rings.Clear();
        }

        /// <summary>
        /// Unlike Cancel, this ends the race silently, with no toast.
        /// </summary>
        public void Abort() { if (!Active) return; countdown = 0; Clear(); }

        // position of the next gate to pass
        public bool TryGetMarker(out Vector3 pos)
        {
            pos = Vector3.zero;
            if (!Active) return false;
            // Once next reaches 10, the modulo points the marker back at gate 0, the finish.
            pos = tracks[Track][next % Checkpoints];
            return true;
        }

        public string Banner()
        {
            if (!Active) return null;
            string status = countdown > 0 ? L.T("prepárate…") : TimeText(Elapsed);
            // Caps the counter at 10/10 while the racer heads back to the finish.
            int shown = Mathf.Min(next, Checkpoints);
            return UIKit.Col(L.T("CARRERA"), new Color(0.3f, 1f, 0.5f)) + "  <b>" + Names[Track] + "</b>   " + UIKit.Col(status + L.T("  ·  aro ") + shown + "/" + Checkpoints + (next >= Checkpoints ? L.T(" · ¡a la meta!") : "") + L.T("  ·  oro ") + TimeText(MedalTime(Track, 3)), Color.gray);
        }

        /// <summary>
        /// Time limit is loop length over the tier speed: a 600 m loop gives gold 600/23 ≈ 26.1 s,
        /// silver ≈ 31.6 s and bronze 40 s; medal 0 divides by zero.
        /// </summary>
        float MedalTime(int t, int medal) { return lengths[t] / MedalSpeed[medal]; }
        public static RaceRecord Record(PlayerProfile p, int t)
        {
            // Creates the list and a blank entry on demand, so callers always get an entry to
            // write into. Lookup returns the first entry with that track number.
            if (p.races == null) p.races = new List<RaceRecord>();
            foreach (var r in p.races) if (r.track == t) return r;
            var nr = new RaceRecord { track = t }; p.races.Add(nr); return nr;
        }
        /// <summary>
        /// Negative times mean "no record yet". 75.34 s gives m = 1 and r = 15.34, printed as
        /// "1:15.3".
        /// </summary>
        public static string TimeText(float s) { if (s < 0) return "--:--"; int m = (int)(s / 60); float r = s - m * 60; return m + ":" + r.ToString("00.0"); }
        public static string MedalName(int m) { return MedalNames[Mathf.Clamp(m, 0, 3)]; }
        public static Color MedalColor(int m) { return MedalColors[Mathf.Clamp(m, 0, 3)]; }
    }
}
