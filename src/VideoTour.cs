/*
 * Runs an unattended promo-video capture when the game is launched with "-mbvideo": EarlyQuality
 * switches the mode on before any scene loads, then Start reads the remaining flags, empties the
 * output folder, locks the frame rate and starts two coroutines, one writing each frame to disk
 * and one playing the scripted tour (Run or Run2). The tour is built from Shot calls, which set
 * the caption, log a section line and install a per-frame action that Update invokes. Update also
 * feeds queued key presses into BotInput, keeps the piloted beast alive and filters the HUD. The
 * remaining helpers steer the camera and bot input, spawn beasts and reach private game members by
 * reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using MecaBestias.UI;

namespace MecaBestias
{
    /// <summary>
    /// Modo vídeo-promo (-mbvideo). Corre con NoSave y BotInput activo; cada
    /// frame grabado va a persistentDataPath/VideoFrames (o a -mbvideo-out).
    /// Con -mbvideo-tanda2 corre la segunda tanda, con HUD limpio.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public partial class VideoTour : MonoBehaviour
    {
        // ---------------------------------------------------------- gate ---
        public static bool Requested
        {
            // Only an exact "-mbvideo" argument counts, so passing only "-mbvideo-out" or another
            // sub-flag does not turn the mode on.
            get
            {
                foreach (string a in Environment.GetCommandLineArgs())
                    if (a == "-mbvideo")
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Runs before the first scene loads, so On and NoSave are already set when any scene
        /// object starts; it also drops to quality level 0, applying the expensive changes, but
        /// only if at least one level exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void EarlyQuality()
        {
            if (!Requested)
                return;
            On = true;
            GameManager.NoSave = true;
            Application.runInBackground = true;
            if (QualitySettings.names.Length > 0)
                QualitySettings.SetQualityLevel(0, true);
        }

        public static bool On { get; private set; }
        /// <summary>
        /// Set in Start by either "-mbvideo-tanda2" or "-mbvideo-hudlimpio"; Update uses it to
        /// strip toasts and speech and to refill health directly.
        /// </summary>
        public static bool CleanHud { get; private set; }
        public static bool NoHud { get; private set; }

        /// <summary>
        /// While false and CleanHud is on, Update cuts any speech line that is still showing;
        /// sawThermal is set once a toast containing "Choque térmico" appears during recording.
        /// </summary>
        bool allowSpeech;
        bool sawThermal;
        /// <summary>
        /// Ties together the capture frame rate, the frame counts in Wait, the caption fade timing
        /// and the seconds written to each section line.
        /// </summary>
        const int Fps = 30;

        string outDir;
        /// <summary>
        /// rec gates both frame writing and the caption; clean suppresses only the caption, not the
        /// recording.
        /// </summary>
        bool rec, clean;
        /// <summary>
        /// frame is both the next JPG's index and the video clock; titleFrame is the frame at which
        /// the current caption last changed.
        /// </summary>
        int frame = 0, titleFrame = 0;
        /// <summary>
        /// Per-frame action installed by Shot and invoked from Update; it is dropped after the
        /// first exception.
        /// </summary>
        Action each;
        GameManager gm;

        GUIStyle big, small;
        const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// An empty filter accepts every part; otherwise the part must equal one comma-separated
        /// entry, e.g. with "cielo,hangar" Want("hangar") is true and Want("han") is false.
        /// </summary>
        bool Want(string part) { return only == "" || Array.IndexOf(only.Split(','), part) >= 0; }

        void Start()
        {
            GameManager.NoSave = true;
            // La captura necesita asegurar un éxito.
            GameManager.ForceTameSuccess = true;
            Application.runInBackground = true;

            string[] args = Environment.GetCommandLineArgs();
            outDir = Path.Combine(Application.persistentDataPath, "VideoFrames");
            // Both value flags stop one short of the end so a trailing flag with no value is
            // ignored; if a flag repeats, the last occurrence wins.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-mbvideo-out")
                    outDir = args[i + 1];
            foreach (string a in args) if (a == "-mbvideo-clean") clean = true;
            bool tanda2 = false;
            // The second batch implies a clean HUD with no captions.
            foreach (string a in args) if (a == "-mbvideo-tanda2") { tanda2 = true; clean = true; CleanHud = true; }
            foreach (string a in args) if (a == "-mbvideo-hudlimpio") { clean = true; CleanHud = true; }
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-mbvideo-solo") only = args[i + 1];

            // Only .jpg files are deleted, so numbering from 00000 never mixes with frames from an
            // earlier run.
            Directory.CreateDirectory(outDir);
            foreach (string f in Directory.GetFiles(outDir, "*.jpg"))
                File.Delete(f);        // cada pasada empieza limpia

            // With captureFramerate set, each rendered frame advances game time by exactly 1/30 s
            // however long it takes to draw, so the saved frames play back at real speed.
            Time.captureFramerate = Fps;
            BotInput.Active = true;
            StartCoroutine(Capture());
            StartCoroutine(tanda2 ? Run2() : Run());
        }

        void Update()
        {
            // One-shot presses queued in press become BotInput.Down for this frame only;
            // LateUpdate clears Down again, so each press lasts a single frame.
            BotInput.Down.Clear();
            foreach (GKey k in press) BotInput.Down.Add(k);
            press.Clear();

            gm = GameManager.Instance;
            if (gm == null) return;

            // nada mata la toma: curar al jugador bajo el 50%
            if (gm.Deployed != null && gm.Deployed.IsAlive && gm.Deployed.hp < gm.Deployed.stats.maxHp * 0.5f)
            {
                // Example: maxHp 200 and hp 90 is under the 100 threshold, so a clean HUD sets hp
                // to 180 at once instead of calling Heal.
                if (CleanHud) gm.Deployed.hp = gm.Deployed.stats.maxHp * 0.9f;
                else gm.Deployed.Heal(1f);
            }

            if (CleanHud)
            {
                // El HUD queda sin avisos, salvo los que se conservan.
                gm.Toasts.RemoveAll(t =>
                {
                    foreach (string k in KeepToasts) if (t.text.Contains(k)) return false;
                    return true;
                });
                foreach (GameManager.ToastMsg t in gm.Toasts)
                {
                    GameManager.ToastMsg tm = t;
                    // The key joins text and time to two decimals, so each surviving toast is
                    // marked once, and the same text shown at a later time is marked again;
                    // nothing is marked while not recording.
                    if (seenToasts.Add(tm.text + "@" + tm.time.ToString("F2")) && rec)
                    {
                        Mark("aviso: " + tm.text);
                        if (tm.text.Contains("Choque térmico")) sawThermal = true;
                    }
                }
                // Replaces a speech line that is still active with an empty, zero-duration one.
                if (!allowSpeech && Time.time < gm.SpeechUntil)
                    gm.Say("", 0f, true);

                // Every 15 frames (half a video second) when a filter is set, the private storm
                // timer is pushed far ahead and any active storm is ended through the property's
                // non-public setter; Safe means a reflection failure only logs a warning.
                if (only != "" && SkySystem.Instance != null && Time.frameCount % 15 == 0)
                    Safe("cielo", () =>
                    {
                        var sky = SkySystem.Instance;
                        typeof(SkySystem).GetField("nextStorm", Priv).SetValue(
                            sky, Time.time + 99999f);                  // no hay tormenta propia
                        if (sky.StormActive)
                            typeof(SkySystem).GetProperty("CurrentStorm").GetSetMethod(true)
                                .Invoke(sky, new object[] { SkySystem.Storm.Ninguna });
                    });
            }

            // A failing action is logged with the current caption and dropped, but the shot still
            // waits out its remaining frames.
            if (each != null)
                try { each(); }
                catch (Exception e) { Debug.LogWarning("[VideoTour] " + title + ": " + e.Message); each = null; }
        }

        /// Última pasada del frame: nada de lo que corrió entonces quedó agarrado.
        void LateUpdate()
        {
            BotInput.Down.Clear();
        }

        // ------------------------------------------------------- captura --
        IEnumerator Capture()
        {
            var eof = new WaitForEndOfFrame();
            while (true)
            {
                // Waiting for end of frame means the screen, including OnGUI captions, is fully
                // drawn before it is read.
                yield return eof;
                if (!rec) continue;
                Texture2D t = ScreenCapture.CaptureScreenshotAsTexture();
                byte[] bytes = t.EncodeToJPG(88);
                // The temporary texture is destroyed every frame; otherwise one screen-sized
                // texture would pile up per saved frame.
                Destroy(t);
                // Five-digit zero padding keeps name order equal to frame order, e.g. frame 42
                // becomes 00042.jpg.
                File.WriteAllBytes(Path.Combine(outDir, frame.ToString("D5") + ".jpg"), bytes);
                frame++;
            }
        }

        void OnGUI()
        {
            if (!rec || clean || string.IsNullOrEmpty(title)) return;
            GUI.depth = -5000;
            // GUI.skin can only be read inside OnGUI, so the styles are built lazily here and
            // sized from the screen height at that moment.
            if (big == null)
            {
                big = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(Screen.height * 0.052f), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                big.normal.textColor = new Color(1.00f, 0.82f, 0.25f);
                small = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(Screen.height * 0.026f), alignment = TextAnchor.MiddleLeft, wordWrap = true };
                small.normal.textColor = Color.white;
            }
            // age is the video time since the caption changed; a fades in over 0.25 s, stays at 1
            // until 3.7 s and reaches 0 at 4.2 s, e.g. age 0.1 gives 0.4 and age 4.0 gives 0.4.
            float age = (frame - titleFrame) / (float)Fps;
            float a = Mathf.Clamp01(age * 4f) * Mathf.Clamp01((4.2f - age) * 2f);
            if (a <= 0f) return;
            // Sh holds the screen height, so offsets and font sizes scale with height, while the
            // box width scales with screen width.
            float Sh = Screen.height, Sw = Screen.width;
            // Dark band from the left edge starting at 70% of the height, 62% of the width wide
            // and 15% of the height tall; the gold strip drawn over its left edge is 0.8% of the
            // height wide.
            Rect box = new Rect(0, Sw * 0.0f + Sh * 0.70f, Sw * 0.62f, Sh * 0.15f);
            // GUI.color is restored at the end so other OnGUI code is not tinted.
            Color was = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.62f * a);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 0.82f, 0.25f, a);
            GUI.DrawTexture(new Rect(0f, box.y, Sh * 0.008f, box.height), Texture2D.whiteTexture);
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.Label(new Rect(Sh * 0.035f, box.y + Sh * 0.005f, box.width, Sh * 0.08f), title.ToUpperInvariant(), big);
            if (!string.IsNullOrEmpty(sub))
                GUI.Label(new Rect(Sh * 0.037f, box.y + Sh * 0.078f, box.width - Sh * 0.06f, Sh * 0.065f), sub, small);
            GUI.color = was;
        }

        // ------------------------------------------------------ utilidad --
        IEnumerator Wait(float secs)
        {
            // Counts frames rather than real seconds, so under the fixed capture rate 2.5 s is
            // exactly 75 frames; even 0 s waits one frame.
            int n = Mathf.Max(1, Mathf.RoundToInt(secs * Fps));
            for (int i = 0; i < n; i++) yield return null;
        }

        /// Mantiene en pantalla la composición pedida durante varios frames y puede
        /// ejecutar una acción de cámara, movimiento o HUD en cada uno.
        IEnumerator Shot(string t, string s, float secs, Action perFrame = null)
        {
            // The fade restarts only when the text changes, so back-to-back shots with the same
            // caption keep it steady.
            if (t != title || s != sub) titleFrame = frame;   // reinicio la aparición del rótulo
            title = t; sub = s;
            // Section line: frame, video seconds to one decimal, then the title and subtitle
            // joined by an em dash.
            sections.Add(frame.ToString() + "\t" + (frame / (float)Fps).ToString("F1") + "s\t" + t + (string.IsNullOrEmpty(s) ? "" : " — " + s));
            each = perFrame;
            yield return Wait(secs);
            each = null;
            ClearInput();   // y nada sigue corriendo mientras el flujo prepara lo siguiente
        }

        void ClearInput()
        {
            // Zeroes the held controls only; queued one-shot presses and BotInput.Down are left
            // alone.
            BotInput.Move = Vector2.zero;
            BotInput.Look = Vector2.zero;
            BotInput.Fire = false; BotInput.Block = false;
            BotInput.Held.Clear();   // especial/foco agarrados no se quedan
        }

        void Safe(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogWarning("[VideoTour] " + what + ": " + (e.InnerException ?? e).Message); }
        }

        // ----------------------------------------------------- escena base --
        void MoveTo(Vector3 p, float yaw = float.NaN)
        {
            if (gm.Deployed == null) return;
            // The beast is placed 1.5 units above the ground height at that spot; a NaN yaw keeps
            // the current camera yaw, and a given yaw also turns the camera so the view matches.
            p.y = gm.GroundHeight(p) + 1.5f;
            gm.Deployed.TeleportTo(p, Quaternion.Euler(0, float.IsNaN(yaw) ? gm.Cam.yaw : yaw, 0));
            if (!float.IsNaN(yaw)) gm.Cam.yaw = yaw;
            gm.PlaceCompanionNearPlayer();
        }

        void EnsurePiloting()
        {
            // A missing or dead beast is replaced by the active one at full health; with no active
            // beast nothing is deployed and boarding is skipped.
            if (gm.Deployed == null || !gm.Deployed.IsAlive)
            {
                BeastData a = gm.Profile.ActiveBeast;
                if (a != null) { a.hpFraction = 1; gm.Deploy(a, true); }
            }
            if (gm.Deployed != null && !gm.Piloting)
                typeof(GameManager).GetMethod("Board", Priv).Invoke(gm, null);
        }

        void CloseAll()
        {
            if (gm.HangarOpen) gm.CloseHangar();
            if (gm.DialogOpen) gm.CloseDialog();
            gm.ShowMap = false;
        }

        // ----------------------------------------------- acciones dramáticas --
        BeastController Nearest(float range, Func<BeastController, bool> f = null)
        {
            var p = gm.Deployed;
            if (p == null) return null;
            BeastController best = null; float bd = range;
            foreach (var b in UnityEngine.Object.FindObjectsByType<BeastController>(FindObjectsSortMode.None))
            {
                if (b == null || !b.IsAlive || b.team == Team.Player || b == p) continue;
                if (f != null && !f(b)) continue;
                float d = Vector3.Distance(b.transform.position, p.transform.position);
                if (d < bd) { bd = d; best = b; }
            }
            return best;
        }

        /// Rumbo + cabeceo hacia un punto — se interpola despacio.
        /// `lift` inclina la vista hacia arriba.
        void AimAt(Vector3 p, float lerp = 0.2f, float lift = 3f)
        {
            var cam = Camera.main;
            if (cam == null) return;
            Vector3 d = p - cam.transform.position;
            // Atan2(x, z) gives the heading around Y with +Z as 0°; pitch takes the opposite sign
            // of the elevation angle, so a target above the camera gives a negative value before
            // lift is added.
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            gm.Cam.yaw = Mathf.LerpAngle(gm.Cam.yaw, yaw, lerp);
            // Both angles move only a fraction (lerp) toward the target per call, and pitch is
            // held within -15 to 40.
            gm.Cam.pitch = Mathf.Clamp(Mathf.Lerp(gm.Cam.pitch, pitch + lift, lerp), -15f, 40f);
        }

        /// Combate: la presa queda a tiro; ella manda, yo acoso.
        void Fight(BeastController t, float keep = 22f)
        {
            if (t == null || gm.Deployed == null) { BotInput.Fire = false; BotInput.Move = Vector2.zero; return; }
            AimAt(t.transform.position + Vector3.up * t.AimHeight);
            // The gap is measured to the target's edge; with keep 22, a gap of 30 advances, 15
            // holds and 8 backs off at -0.4.
            float d = Vector3.Distance(t.transform.position, gm.Deployed.transform.position) - t.Radius;
            // The sideways sine strafes ±0.55 with a period of about 7 s.
            BotInput.Move = new Vector2(Mathf.Sin(Time.time * 0.9f) * 0.55f, d > keep ? 1f : d < keep * 0.5f ? -0.4f : 0f);
            BotInput.Fire = true;
            // Queues the special key once every 150 frames, i.e. every 5 video seconds.
            if (Time.frameCount % 150 == 0) press.Add(GKey.Special);
        }

        void FightNearest(float range = 120f, float keep = 22f)
        {
            Fight(Nearest(range), keep);
        }

        /// <summary>
        /// Projects a world direction onto the camera's flattened right and forward axes to give
        /// stick input, e.g. camera facing +Z with direction +X gives (1, 0); it falls back to
        /// world forward when the camera looks straight down, and the result is capped at length 1
        /// before scaling.
        /// </summary>
        Vector2 MoveToward(Vector3 worldDir, float mag = 1f)
        {
            var cam = gm.Cam.transform;
            Vector3 f = cam.forward; f.y = 0;
            Vector3 r = cam.right; r.y = 0;
            if (f.sqrMagnitude < .001f) f = Vector3.forward;
            f.Normalize(); r.Normalize();
            worldDir.y = 0;
            Vector2 v = new Vector2(Vector3.Dot(worldDir, r), Vector3.Dot(worldDir, f));
            return Vector2.ClampMagnitude(v, 1f) * mag;
        }

        /// <summary>
        /// Eases the camera 5% of the way per frame toward the heading and pitch while holding full
        /// forward; sprint is held through Held, which ClearInput empties when the shot ends.
        /// </summary>
        void Cruise(float yaw, bool sprint = true, float pitch = 12f)
        {
            gm.Cam.yaw = Mathf.LerpAngle(gm.Cam.yaw, yaw, 0.05f);
            gm.Cam.pitch = Mathf.Lerp(gm.Cam.pitch, pitch, 0.05f);
            BotInput.Move = new Vector2(0f, 1f);
            if (sprint) BotInput.Held.Add(GKey.Sprint);
            else BotInput.Held.Remove(GKey.Sprint);
        }

        void Orbit(float degPerSec, float pitch = 14f)
        {
            // Divides by Fps so the rate is per video second, e.g. 30 turns one degree per frame.
            gm.Cam.yaw += degPerSec / Fps;
            gm.Cam.pitch = Mathf.Lerp(gm.Cam.pitch, pitch, 0.05f);
        }

        /// Mejor punto del bioma pedido, dentro del mapa, por encima del agua.
        Vector3 BiomePoint(Biome want)
        {
            // Samples a 33×33 grid at 30-unit steps from -480 to 480, skips town surroundings and
            // ground under water level + 2, and keeps the sample with the highest hab value; with
            // no match the town center is returned.
            Vector3 best = gm.World.townCenter; float bestH = -1f;
            for (int x = -480; x <= 480; x += 30)
                for (int z = -480; z <= 480; z += 30)
                {
                    Vector3 c = new Vector3(x, 0, z);
                    if (WorldGenerator.BiomeAt(c, out float hab) != want) continue;
                    if (gm.IsInTown(c, 60f)) continue;
                    if (gm.GroundHeight(c) < gm.World.waterLevel + 2f) continue;
                    if (hab > bestH) { bestH = hab; best = c; }
                }
            return best;
        }

        BeastData AddBeast(string species, int level, bool shiny = false, string nick = null)
        {
            BeastData d = WildSpawner.MakeWildData(level, species);
            // Each added beast gets a fresh 32-hex-digit uid; shiny ones get potential of at least
            // .08.
            d.uid = Guid.NewGuid().ToString("N");
            d.shiny = shiny;
            d.hpFraction = 1f;
            if (shiny && d.potential < .08f) d.potential = .08f;   // brillo = raro; que salga, aun así
            if (nick != null) d.nickname = nick;
            gm.Profile.beasts.Add(d);
            return d;
        }

        /// Salvaje vivo cerca, mirando al jugador.
        BeastController SpawnWild(string species, int level, Vector3 at, bool shiny = false)
        {
            // Requires a deployed beast, because the spawn turns to face its position; the spawn
            // stands 1 unit above ground.
            BeastData d = WildSpawner.MakeWildData(level, species);
            d.shiny = shiny;
            at.y = gm.GroundHeight(at) + 1f;
            return BeastController.Spawn(d, Team.Wild, at,
                Quaternion.LookRotation(gm.Deployed.transform.position - at));
        }

        // HangarUI.tab y .scroll son privados; el bot de captura manda igual.
        void SetTab(int i)
        {
            var hui = FindAnyObjectByType<HangarUI>();
            var f = typeof(HangarUI).GetField("tab", Priv);
            // The tab field is an enum, so the integer is converted to that field's own type; the
            // scroll is reset to the top.
            f.SetValue(hui, Enum.ToObject(f.FieldType, i));
            typeof(HangarUI).GetField("scroll", Priv).SetValue(hui, Vector2.zero);
        }
        void ScrollHangar(float px)
        {
            var hui = FindAnyObjectByType<HangarUI>();
            var f = typeof(HangarUI).GetField("scroll", Priv);
            // Adds px to the vertical scroll of the private scroll field.
            Vector2 s = (Vector2)f.GetValue(hui);
            s.y += px;
            f.SetValue(hui, s);
        }

        Vector3 Ahead(float m)
        {
            var t = gm.Deployed.transform;
            // Horizontal point m units ahead of the piloted beast, at its current height.
            Vector3 f = t.forward; f.y = 0;
            return t.position + f.normalized * m;
        }

        static float HoraVideo()
        {
            string s = Environment.GetEnvironmentVariable("MB_HORA");
            // Parsed with the invariant culture so "7.5" reads the same on any locale; a missing
            // or unparsable value gives 9.5.
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float h))
                return 9.5f;
            return h;
        }

        void Mark(string what)
        {
            // Same format as Shot's section lines, marked with "* " to set events apart from
            // shots.
            sections.Add(frame.ToString() + "\t" + (frame / (float)Fps).ToString("F1") + "s\t* " + what);
        }

        BeastData Synced(string species, int level)
        {
            BeastData d = AddBeast(species, level, false, null);
            d.sync = 100f;                      // piloteable
            d.abilitySlots = null;
            return d;
        }

        void Pilot(BeastData d, Vector3 at, float yaw)
        {
            gm.ClearCompanion();
            // Deploys the given beast and boards it, then removes every non-player titan so none
            // is left in the shot.
            gm.Deploy(d, true);                 // sube a la montura
            EnsurePiloting();
            MoveTo(at, yaw);
            foreach (var b in UnityEngine.Object.FindObjectsByType<BeastController>(FindObjectsSortMode.None))
                if (b != null && b.titan && b.team != Team.Player) Destroy(b.gameObject);
            gm.Cam.DesiredDistance = 16f;       // cámara amplia
            gm.Cam.pitch = 18f;
        }

        Vector3 AheadSide(float m, float side)
        {
            return Ahead(m) + gm.Deployed.transform.right * side;
        }


        /// <summary>
        /// Halla la primera habilidad que da <paramref name="st"/>, mirando antes las
        /// especies de la escena y luego el resto. Devuelve la especie y el índice
        /// de la habilidad.
        /// </summary>
        bool FindStatusAbility(MechStatus st, string[] prefs, out string sp, out int idx)
        {
            // The search order is the preferred species first, then all remaining species without
            // repeats; pass 0 accepts only abilities whose kind is in Aimed and pass 1 any with
            // the status, so an aimed match anywhere beats a non-aimed one on a preferred species.
            var order = new List<string>(prefs);
            foreach (string s in AllSpecies) if (!order.Contains(s)) order.Add(s);
            // Busca primero una habilidad con mira; si no hay, cae a cualquiera
            // que dé el estatus.
            for (int pass = 0; pass < 2; pass++)
            foreach (string s in order)
            {
                var defs = Abilities.For(s);
                for (int i = 0; i < defs.Length; i++)
                    if (defs[i].status == st &&
                        (pass == 1 || Array.IndexOf(Aimed, defs[i].kind) >= 0))
                    { sp = s; idx = i; return true; }
            }
            sp = null; idx = -1; return false;
        }

        /// <summary><paramref name="n"/> salvajes de <paramref name="species"/> en fila
        /// delante del jugador.</summary>
        List<BeastController> SpawnPack(string species, int level, int n, float dist)
        {
            var pack = new List<BeastController>();
            var t = gm.Deployed.transform;
            for (int i = 0; i < n; i++)
            {
                // Spawns sit 6 units apart centred on the point ahead, e.g. n = 3 gives -6, 0, 6
                // and n = 4 gives -9, -3, 3, 9; failed spawns are skipped, so the list may be
                // shorter than n.
                float off = (i - (n - 1) * .5f) * 6;
                var w = SpawnWild(species, level, Ahead(dist) + t.right * off);
                if (w != null) pack.Add(w);
            }
            return pack;
        }

        /// <summary>Destruye los que queden y vacía la lista.</summary>
        void Kill(List<BeastController> l)
        {
            // Entries already destroyed compare equal to null and are skipped.
            foreach (var b in l) if (b != null) Destroy(b.gameObject);
            l.Clear();
        }
    }
}
