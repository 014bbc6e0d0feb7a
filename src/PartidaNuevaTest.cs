/*
 * Runs a scripted, self-checking playthrough of a new game when the build is started outside the
 * editor with "-mbnuevo <folder>". Boot creates a persistent object carrying this component before
 * the first scene loads. Start checks the language picker and then hands off to Main, which drives
 * the game through BotInput key taps, movement and fire flags, and through direct GameManager
 * calls. Every assertion goes through Check, which counts failures and appends a timestamped line
 * to the shared log, while Update/Watch add whatever appears on screen to the same log. The
 * sub-coroutines share gm, the hit counters and the logHits gate, and each one relies on the beast
 * state left by the previous one, so they must keep the order Main gives them. Finish writes the
 * report files, restores the language preference and quits.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Prueba en vivo del recorrido de una partida nueva.
    ///   · la primera vez pregunta el idioma antes del menú; la segunda ya no
    ///   · compra de la primera bestia en el hangar, presentación y subirse a ella
    ///   · Prueba de campo: la flecha lleva a una bestia de nivel 1 fuera de las zonas de caza,
    ///     la zona de caza no ataca si no le pegas y el duelo uno contra uno se gana
    ///   · escudo de novato, caída y primera reparación gratis
    ///   · la cámara nunca queda dentro de nada (inicio, terminal, árboles y tu bestia)
    ///   · los eventos del mundo no salen mientras el jugador es nuevo
    /// Se activa con «-mbnuevo carpeta» y deja capturas y resultado.txt en esa carpeta.
    /// </summary>
    public class PartidaNuevaTest : MonoBehaviour
    {
        /// <summary>
        /// Output folder for screenshots and reports. It is set only as a side effect of the
        /// Requested getter. Boot reads Requested before the component exists, so outDir is already
        /// filled when Start calls CreateDirectory.
        /// </summary>
        static string outDir;

        /// <summary>
        /// True when "-mbnuevo" appears with at least one argument after it; that argument becomes
        /// outDir. The loop stops one short of the end, so a trailing "-mbnuevo" with no folder
        /// gives false. Example: args {"game", "-mbnuevo", "out"} matches at i = 1, so outDir
        /// becomes "out".
        /// </summary>
        public static bool Requested
        {
            get
            {
                string[] a = System.Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length - 1; i++)
                {
                    if (a[i] == "-mbnuevo") { outDir = a[i + 1]; return true; }
                }
                return false;
            }
        }

        /// <summary>
        /// int.MinValue marks "no mb_lang key existed before the run". Finish uses it to choose
        /// between deleting the key and writing the old value back.
        /// </summary>
        static int oldLang = int.MinValue;

        /// <summary>
        /// Runs before any scene loads, so the flags below are already in effect on the first
        /// frame. It does nothing inside the editor or without the command-line switch.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            if (Application.isEditor || !Requested) return;
            // Both flags are set before GameManager or the localisation code runs any frame, which
            // is why this step lives in the BeforeSceneLoad hook.
            GameManager.NoSave = true;
            MecaBestias.L.TrackMissing = true;
            // The stored language is remembered before deleting it. Deleting it makes the game
            // behave as on a first launch, so the picker appears; Finish puts the old value back
            // afterwards.
            oldLang = PlayerPrefs.HasKey("mb_lang") ? PlayerPrefs.GetInt("mb_lang") : int.MinValue;
            PlayerPrefs.DeleteKey("mb_lang");
            LanguagePicker.TestShow = true;
            // Keeps the player loop running while the window is unfocused, so the real-time waits
            // and coroutines keep advancing during an unattended run.
            Application.runInBackground = true;
            GameObject go = new GameObject("PruebaPartidaNueva");
            // The tester must survive scene changes between the title screen and gameplay. Without
            // this line the coroutines would stop at the first scene load.
            DontDestroyOnLoad(go);
            go.AddComponent<PartidaNuevaTest>();
        }

        /// <summary>
        /// Every report line in order. Finish inserts the overall verdict at index 0 and writes the
        /// list to resultado.txt.
        /// </summary>
        readonly List<string> log = new List<string>();
        /// <summary>
        /// Key is the toast text plus "@" plus its time to one decimal. The same toast is therefore
        /// logged once while it stays up, but the same text raised again at another time counts as
        /// a new entry.
        /// </summary>
        readonly HashSet<string> seenToasts = new HashSet<string>();
        /// <summary>
        /// Tutorial ids in the order they appeared. An id can repeat if it comes back after a
        /// different one.
        /// </summary>
        readonly List<string> tutsShown = new List<string>();
        /// <summary>
        /// Last value seen for each on-screen element. Watch compares against these so only changes
        /// get logged.
        /// </summary>
        string lastSay, lastPrompt, lastTut, lastBanner;
        /// <summary>
        /// Set by Watch when a tutorial card is showing, timeScale is exactly 0 and the options
        /// menu is closed. Main later checks that it never became true.
        /// </summary>
        bool tutPaused;
        /// <summary>
        /// Peak count of toasts whose time is still ahead of Time.time. Main requires it to stay at
        /// 2 or less.
        /// </summary>
        int maxToasts;
        /// <summary>
        /// Real-time origin for the log timestamps, taken in Start.
        /// </summary>
        float t0;
        int fails;

        /// <summary>
        /// Timestamps use realtimeSinceStartup minus t0 with one decimal, e.g. "[12.3 s] ...". Real
        /// time is used so the stamps do not stretch when the test speeds up timeScale.
        /// </summary>
        void Log(string s) { log.Add("[" + (Time.realtimeSinceStartup - t0).ToString("F1") + " s] " + s); }

        /// <summary>
        /// Records "OK" or "FALLA" and counts failures but never stops the run, so every later step
        /// still runs and reports after a failure.
        /// </summary>
        void Check(bool ok, string what)
        {
            if (!ok) fails++;
            Log((ok ? "OK    " : "FALLA ") + what);
        }

        /// <summary>
        /// Stays null until Main finds GameManager.Instance, and Update does nothing until then.
        /// </summary>
        GameManager gm;
        /// <summary>
        /// Beast data captured by TreeCamera. OwnBeastCamera passes it to EnsureBeast so a beast
        /// knocked down in the forest can be repaired.
        /// </summary>
        BeastData myData;
        /// <summary>
        /// Count of Error and Exception messages received by OnLog. TitanKill compares it before
        /// and after to spot new errors.
        /// </summary>
        int errors;
        /// <summary>
        /// Gate for OnPlayerHurt. Each watched window (wolf fight, duel, HitWatch) resets hits,
        /// hitSum and hitBy, sets this true, and clears it when the window ends.
        /// </summary>
        bool logHits;
        int hits;
        float hitSum;
        /// <summary>
        /// Total damage per source description, built by OnPlayerHurt and dumped after each watched
        /// window.
        /// </summary>
        readonly Dictionary<string, float> hitBy = new Dictionary<string, float>();

        void Update()
        {
            // Nothing is watched on the title screen or before Main has found the GameManager.
            if (gm == null || gm.InTitle) return;
            Watch();
        }

        /// <summary>Registra lo que está pasando en pantalla: aviso nuevo, radio, letrero, tutorial,
        /// una tarjeta de tutorial empezando a pausar, cuántos se ven y el banner de un evento.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void Watch()
        {
            // Walks every current toast and logs only those whose text@time key is new to
            // seenToasts.
            foreach (GameManager.ToastMsg s in gm.Toasts)
                if (seenToasts.Add(s.text + "@" + s.time.ToString("F1"))) Log("   aviso: " + s.text);
            // Radio text is logged only while the speech is still active and only when it differs
            // from the last line logged.
            if (Time.time < gm.SpeechUntil && gm.SpeechText != lastSay)
            { lastSay = gm.SpeechText; Log("   radio: " + lastSay); }
            // lastPrompt is updated even when the prompt clears to empty, so the same prompt
            // showing up again is logged again.
            if (gm.Prompt != lastPrompt) { lastPrompt = gm.Prompt; if (!string.IsNullOrEmpty(lastPrompt)) Log("   letrero: " + lastPrompt); }
            string tut = Tutorials.CurrentId;
            // A null id (no card) resets lastTut without logging, so a card that disappears and
            // returns is recorded twice.
            if (tut != lastTut) { lastTut = tut; if (tut != null) { Log("   tutorial: " + tut); tutsShown.Add(tut); } }
            // The options menu is excluded because it may stop time on its own; only a pause that
            // coincides with a tutorial card counts.
            if (tut != null && Time.timeScale == 0f && !OptionsUI.IsOpen) tutPaused = true;
            int n = 0;
            // Counts toasts still on screen, meaning their time is later than the current game
            // time.
            foreach (GameManager.ToastMsg s in gm.Toasts) if (Time.time < s.time) n++;
            // The peak is always updated, but a log line is written only when it passes 2, which
            // is also the limit Main checks against.
            if (n > maxToasts) { maxToasts = n; if (n > 2) Log("   ¡" + n + " avisos a la vez!"); }
            // Events can be null early on, which is treated as no banner.
            string banner = gm.Events != null ? gm.Events.Banner() : null;
            if (banner != lastBanner) { lastBanner = banner; if (!string.IsNullOrEmpty(banner)) Log("   banner: " + banner); }
        }

        /// <summary>
        /// Waits in real seconds, so the wait length does not change when the test sets timeScale
        /// to 2, 4 or 6. Example: Run(6f) at timeScale 4 lets about 24 s of game time pass.
        /// </summary>
        IEnumerator Run(float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end) yield return null;
        }

        /// <summary>
        /// Simulates a tap: the key sits in BotInput.Down for exactly one frame and is then
        /// removed, so a single action fires instead of a held key.
        /// </summary>
        IEnumerator Press(GKey k)
        {
            BotInput.Down.Add(k);
            yield return null;
            BotInput.Down.Remove(k);
        }

        /// <summary>
        /// Horizontal distance with height ignored. Example: (0,5,0) to (3,0,4) gives 5.
        /// </summary>
        float Flat(Vector3 a, Vector3 b) { a.y = 0; b.y = 0; return Vector3.Distance(a, b); }

        /// <summary>
        /// Projects the beast's mid-height point into the viewport. It answers "SÍ" only when the
        /// point is in front of the camera and inside a 10% side margin and a 5% top/bottom margin.
        /// Callers test StartsWith("SÍ"); "?" means there is no camera or no deployed beast.
        /// </summary>
        string BeastOnScreen()
        {
            Camera c = gm.Cam != null ? gm.Cam.GetComponent<Camera>() : null;
            if (c == null || gm.Deployed == null) return "?";
            Vector3 v = c.WorldToViewportPoint(gm.Deployed.transform.position + Vector3.up * gm.Deployed.Height * 0.5f);
            bool ok = v.z > 0f && v.x > 0.1f && v.x < 0.9f && v.y > 0.05f && v.y < 0.95f;
            return (ok ? "SÍ" : "NO") + " (x " + v.x.ToString("F2") + ", y " + v.y.ToString("F2") + ")";
        }

        /// <summary>El primer objeto que se ve entre la cámara y la bestia (nada, si nada tapa).</summary>
        string Blocker()
        {
            // "?" when the camera or beast is missing, so callers can tell that case apart from
            // null, which means nothing is in the way.
            Transform camT = gm.Cam != null ? gm.Cam.transform : null;
            if (camT == null || gm.Deployed == null) return "?";
            Vector3 to = gm.Deployed.transform.position + Vector3.up * gm.Deployed.Height * 0.5f;
            // RaycastAll returns hits in no set order, hence the sort by distance below. Triggers
            // are ignored so trigger volumes do not count as blockers.
            RaycastHit[] hits = Physics.RaycastAll(camT.position, (to - camT.position).normalized,
                Vector3.Distance(camT.position, to), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                // If the first relevant hit belongs to the beast, the line of sight is clear and
                // null is returned.
                if (h.collider.transform.IsChildOf(gm.Deployed.transform)) return null;              // llega a ella
                if (gm.Pilot != null && h.collider.transform.IsChildOf(gm.Pilot.transform)) continue; // el piloto no cuenta
                return h.collider.name;
            }
            // No hit at all also means the view is unobstructed.
            return null;
        }

        IEnumerator Capture(string name)
        {
            // The capture waits until the frame has finished rendering, so the screenshot holds
            // the full frame including UI.
            yield return new WaitForEndOfFrame();
            Texture2D t = ScreenCapture.CaptureScreenshotAsTexture();
            // Saved as JPEG at quality 85 into the output folder under the given name.
            File.WriteAllBytes(Path.Combine(outDir, name + ".jpg"), t.EncodeToJPG(85));
            // The texture returned by the capture is destroyed right after encoding so repeated
            // captures do not pile up.
            Destroy(t);
            Log("captura " + name);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static string NightOffer0()
        {
            // Main compares this first offer name with L.T("2 fragmentos") after the titan kills.
            return NightHunt.OfferNames[0];
        }

        /// <summary>
        /// Unity runs this Start as a coroutine. It sets up output and error counting, checks the
        /// language picker, then waits for Main to finish.
        /// </summary>
        IEnumerator Start()
        {
            // The folder from the command line is created before any capture or report is written
            // into it.
            Directory.CreateDirectory(outDir);
            t0 = Time.realtimeSinceStartup;
            // Every Error or Exception logged by the game from here on goes through OnLog into the
            // errors counter.
            Application.logMessageReceived += OnLog;

            // English is chosen only when both "-mblang" and "en" appear on the command line; "en"
            // may sit at any position after the first argument. Otherwise Spanish is picked.
            bool want = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "en") > 0
                        && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-mblang") >= 0;
            // Waits up to 30 real seconds for the picker to show up. A null result fails the first
            // check and skips the language steps.
            float lt0 = Time.realtimeSinceStartup;
            while (LanguagePicker.Current == null && Time.realtimeSinceStartup - lt0 < 30f) yield return null;
            LanguagePicker lp = LanguagePicker.Current;
            Check(lp != null, "la primera vez (sin idioma guardado) sale la pantalla para elegir idioma antes del menú");
            if (lp != null)
            {
                yield return Run(1f);
                yield return Capture("00_idioma");
                // Checks that the flag images were loaded from the official resources and not from
                // the fallback set.
                Check(LanguagePicker.OfficialFlags, "las banderas son las oficiales (Resources/Flags), no las de respaldo");
                // The highlighted option must match the system language that L detects.
                Check(lp.HighlightEnglish == MecaBestias.L.SystemEnglish,
                      "sale resaltado el idioma del sistema (" + (lp.HighlightEnglish ? "English" : "Español") + ")");
                // One frame after Pick lets the choice apply before L.En and the stored preference
                // are checked.
                lp.Pick(want);
                yield return null;
                Check(MecaBestias.L.En == want && PlayerPrefs.HasKey("mb_lang") && PlayerPrefs.GetInt("mb_lang") == (want ? 1 : 0),
                      "al elegir «" + (want ? "English" : "Español") + "» se aplica y se guarda");
                // TestShow is cleared so ShouldShow now depends only on the saved key. That key
                // must hold the value just saved.
                LanguagePicker.TestShow = false;
                Check(!LanguagePicker.ShouldShow() && !MecaBestias.L.NeedsChoice, "la segunda vez ya no sale (el idioma quedó guardado)");
            }

            // Main runs to completion inside Start. Finish, called at the end of Main, quits the
            // application.
            yield return StartCoroutine(Main());
        }

        IEnumerator Main()
        {
            // OnPlayerHurt stays subscribed for the whole run but ignores every hit unless logHits
            // is on.
            BeastController.PlayerHurt += OnPlayerHurt;
            float w0 = Time.realtimeSinceStartup;
            // Waits up to 90 real seconds for the GameManager to exist, be on the title screen and
            // have a World.
            while ((GameManager.Instance == null || !GameManager.Instance.InTitle || GameManager.Instance.World == null)
                   && Time.realtimeSinceStartup - w0 < 90f) yield return null;
            gm = GameManager.Instance;
            // Without a GameManager nothing else can run, so the reports are written right away.
            if (gm == null) { Log("FALLA el juego no cargó"); Finish(); yield break; }

            // Three real seconds on the title screen before input is taken over.
            yield return new WaitForSecondsRealtime(3f);
            Log("versión " + Application.version + " · pantalla " + Screen.width + "x" + Screen.height);
            // From here BotInput's Down, Move and Fire values drive the game until Finish sets
            // Active back to false.
            BotInput.Active = true;

            // ------------------------------------------------ 1. Partida nueva
            gm.StartGame(true);
            // After StartGame the story, step and credits are logged so the starting state appears
            // in the report.
            yield return Run(3f);
            Log("partida nueva: misión «" + (gm.Profile.story != null ? gm.Profile.story.title : "?") +
              "» · storyStep " + gm.Profile.storyStep + " · créditos " + gm.Profile.credits);
            // Novice must be true at the start. Main later checks that it flips once the first
            // story step is done.
            Check(gm.Novice, "jugador nuevo (Novice) al empezar");
            Check(!gm.ShowHelp, "la lista de controles empieza cerrada (queda «F1: controles»)");
            // «Primeros pasos» sale por sí sola y el mundo sigue en marcha (no pausa)
            Check(Tutorials.CurrentId == "primeros_pasos" && Time.timeScale > 0f,
                  "«Primeros pasos» sale como tarjeta y el juego sigue (no pausa)");
            // The waypoint must be the terminal and must stay shown even near it. The 4 m minimum
            // keeps the check from passing trivially when the player is standing on it.
            Vector3 wp; string wpL;
            bool hasWP = gm.Missions.TryGetWaypoint(out wp, out wpL);
            float wpD = hasWP ? Flat(gm.PlayerPosition, wp) : -1f;
            Check(hasWP && wpL == MissionSystem.TerminalLabel && wpD >= 4f,
                  "la flecha apunta a «" + wpL + "» y se ve aunque estés cerca (a " + wpD.ToString("F1") + " m)");
            // After the start capture, StartRouteCamera walks short legs and then puts pilot and
            // camera back where they were.
            yield return Capture("01_inicio");
            // movimientos cortos a la derecha, la izquierda y atrás antes de pasar al hangar:
            // la cámara no puede quedar metida en ningún objeto
            yield return StartRouteCamera();

            // ------------------------------------------------ 2. Falta elegir bestia → hangar
            {
                // vuelve a pie junto a la terminal, mirando hacia ella
                Vector3 tdir = gm.World.terminalPos - gm.World.padPos; tdir.y = 0f; tdir.Normalize();
                // tdir points from the pad to the terminal. The pilot is placed 1.8 m past the
                // terminal on the far side and faces back along -tdir, toward the terminal.
                Vector3 sp = gm.World.terminalPos + tdir * 1.8f;
                // 0.3 m above the ground height so the teleport does not drop the pilot into the
                // terrain.
                sp.y = gm.GroundHeight(sp) + 0.3f;
                gm.Pilot.Teleport(sp, Quaternion.LookRotation(-tdir));
                yield return Run(0.5f);
            }
            // The hangar is opened directly through GameManager, not through an interaction
            // prompt.
            gm.OpenHangar();
            yield return Run(2.5f);
            // With no beasts owned, the hangar must open on the shop tab and the hangar tutorial
            // card must be up.
            Check(HangarUI.CurrentTabName == "Concesionario", "sin bestias, el hangar abre en el Concesionario (" + HangarUI.CurrentTabName + ")");
            Check(Tutorials.CurrentId == "hangar", "en el hangar sale la tarjeta «El hangar» (" + (Tutorials.CurrentId ?? "ninguna") + ")");
            yield return Capture("02_hangar");

            // Buys species "colmillo". The log records its price from Progression.BuyPrice for the
            // current profile.
            SpeciesDef marine = Catalog.GetSpecies("colmillo");
            Log("compra: " + marine.name + " por " + Progression.BuyPrice(gm.Profile, marine) + " cr");
            gm.BuySpecies(marine);
            // A short real-time wait lets the purchase close the hangar and start the beast
            // presentation.
            yield return new WaitForSecondsRealtime(0.3f);
            // The next three checks cover what a first purchase starts: the hangar closing,
            // IntroBeast being set, and the camera turning toward the new beast.
            Check(!gm.HangarOpen, "el hangar se cierra solo al comprar la primera bestia");
            Check(gm.IntroBeast != null, "empieza la presentación (nombre grande y «[F] Súbete»)");
            Check(gm.Cam != null && gm.Cam.Focusing, "la cámara gira sola hacia la bestia");
            Log("avisos en pantalla al comprar: " + gm.Toasts.Count);
            yield return Capture("03_compra");

            // ------------------------------------------------ 3. Presentación sin tapes
            yield return Run(1.4f);
            // About 1.7 s after buying, halfway through the presentation, the beast must be on
            // screen with nothing blocking it.
            string blocker = Blocker();
            Log("a la mitad: bestia en pantalla " + BeastOnScreen() + " · la tapa: " + (blocker ?? "nada"));
            Check(BeastOnScreen().StartsWith("SÍ") && blocker == null,
                  "a la mitad de la presentación la bestia se ve completa (nada la tapa)");
            yield return Capture("04_girando");
            // 2.6 s later the camera has returned to the pilot; the beast must still be on screen
            // and unblocked.
            yield return Run(2.6f);
            blocker = Blocker();
            Log("al regresar al piloto: bestia en pantalla " + BeastOnScreen() + " · la tapa: " + (blocker ?? "nada"));
            Check(BeastOnScreen().StartsWith("SÍ"), "al regresar al piloto la bestia queda de frente");
            Check(blocker == null, "al regresar al piloto nada tapa a la bestia (" + (blocker ?? "nada") + ")");
            yield return Capture("05_presentacion");
            // Three more seconds give the purchase toasts time to settle before the toast count is
            // logged.
            yield return Run(3f);

            // Only logged here; the limit of 2 is enforced at the end through maxToasts.
            Log("avisos en pantalla 4 s después: " + gm.Toasts.Count + " (máx. 2 a la vez para que no se enciman)");
            yield return Capture("06_avisos");
            // el jugador nuevo no recibe un aviso grande de «jefe muy peligroso» por su primera bestia
            int dangerBanner = 0;
            // Any toast seen so far that carries the "very dangerous" phrase in the current
            // language counts as a failure.
            foreach (string s in seenToasts) if (s.Contains(EsEn("muy peligroso", "very dangerous"))) dangerBanner++;
            Check(dangerBanner == 0, "al recibir la bestia en el pueblo no sale «jefe muy peligroso» (" + dangerBanner + ")");

            BeastController beast = gm.Deployed;
            Check(beast != null, "la bestia quedó desplegada");
            // Nothing after this point works without a deployed beast, so the run ends here.
            if (beast == null) { Finish(); yield break; }

            // acércate a pie, mirando hacia ella
            Vector3 base0 = gm.World.terminalPos + new Vector3(-3f, 0.5f, 4f);
            Vector3 toBeast = beast.transform.position - base0; toBeast.y = 0f;
            gm.Pilot.Teleport(base0, Quaternion.LookRotation(toBeast));
            yield return Run(1f);
            Log("bestia: radio " + beast.Radius.ToString("F2") + " m, alto " + beast.Height.ToString("F2") +
              " m, a " + Flat(gm.Pilot.transform.position, beast.transform.position).ToString("F1") + " m del piloto");

            // camina de verdad hacia ella hasta que aparezca el letrero
            BotInput.Move = new Vector2(0f, 1f);
            // The pilot really walks forward for up to 15 real seconds until the mount prompt
            // appears; the distance reached is logged.
            float walk0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - walk0 < 15f
                   && (gm.Prompt == null || !gm.Prompt.Contains(EsEn("Subir", "Get on")))) yield return null;
            // Move is cleared before checking so the pilot stops next to the beast.
            BotInput.Move = Vector2.zero;
            float dNear = Flat(gm.Pilot.transform.position, beast.transform.position);
            // The full "[F] ..." text is required, not just the verb the loop waited for.
            Check(gm.Prompt != null && gm.Prompt.Contains(EsEn("[F] Subir", "[F] Get on")),
                  "al caminar hacia ella sale «[F] Subir» (a " + dNear.ToString("F1") + " m, tras " +
                  (Time.realtimeSinceStartup - walk0).ToString("F1") + " s)");
            yield return Run(0.3f);
            yield return Capture("07_letrero");

            // A single Mount tap must put the pilot on the beast and clear the big intro name.
            yield return Press(GKey.Mount);
            yield return Run(2.5f);
            Check(gm.Piloting, "F la sube a la bestia");
            Check(gm.IntroBeast == null, "al subirse se quita el nombre grande");
            yield return Capture("08_montado");
            // Waits up to 16 real seconds for the "pilotar" card; the time it took appears in the
            // check text.
            float tw = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - tw < 16f && Tutorials.CurrentId != "pilotar") yield return null;
            Check(Tutorials.CurrentId == "pilotar",
                  "montado sale la tarjeta «Pelear montado» (tras " + (Time.realtimeSinceStartup - tw).ToString("F1") + " s)");
            yield return Capture("08b_pelear_montado");
            // gira la cámara y cabecea con la tarjeta puesta, antes de disparar
            float spin0 = Time.realtimeSinceStartup;
            // For 12 real seconds the camera yaw sweeps two full turns (720°). The pitch swings
            // between -10° and 40° twice. Example: at f = 0.125, PingPong(0.5, 1) is 0.5, so pitch
            // is 15°.
            float yaw0 = gm.Cam.yaw;
            int goalFrames = 0, goalOver = 0;
            string overWhat = null;
            while (Time.realtimeSinceStartup - spin0 < 12f)
            {
                float f = (Time.realtimeSinceStartup - spin0) / 12f;
                gm.Cam.yaw = yaw0 + f * 720f;
                gm.Cam.pitch = Mathf.Lerp(-10f, 40f, Mathf.PingPong(f * 4f, 1f));
                yield return null;
                // GoalFrame is compared with the previous frame number because the HUD drew during
                // the frame just yielded. Every frame with the goal arrow counts, and those where
                // it overlaps a panel also count toward goalOver.
                if (GameHUD.GoalFrame >= Time.frameCount - 1)
                    if (GameHUD.GoalOverPanel) { goalOver++; overWhat = GameHUD.GoalOverWhat; goalFrames++; }
                    else goalFrames++;
            }
            yield return Capture("08c_flecha_y_tarjeta");
            Log("flecha con la tarjeta puesta y la cámara girando: " + goalFrames + " cuadros, " +
              goalOver + " encimada" + (overWhat != null ? " (" + overWhat + ")" : ""));
            Check(goalFrames > 0 && goalOver == 0,
                  "la flecha del objetivo nunca queda debajo de la tarjeta ni encima de las cajas (" +
                  goalOver + " de " + goalFrames + " cuadros)");
            // «Pelear montado» sigue ahí mientras no se dispare; con uno sale solo y queda vista
            Check(Tutorials.CurrentId == "pilotar",
                  "«Pelear montado» sigue ahí después de " + 12f.ToString("F0") + " s sin disparar");
            // Holding fire for 1.2 s must dismiss the "pilotar" card and add it to tutorialsSeen.
            BotInput.Fire = true;
            yield return Run(1.2f);
            BotInput.Fire = false;
            yield return Run(0.5f);
            Check(Tutorials.CurrentId != "pilotar" && gm.Profile.tutorialsSeen != null && gm.Profile.tutorialsSeen.Contains("pilotar"),
                  "al primer disparo se quita «Pelear montado» y queda vista");

            // A second Mount tap dismounts. The summon test below needs the pilot on foot.
            yield return Press(GKey.Mount);
            yield return Run(1.5f);
            Check(!gm.Piloting, "F la baja otra vez");

            // ------------------------------------------------ 4. Llamarla desde 50 m
            Vector3 site = beast.transform.position + new Vector3(0f, 0f, -50f);
            site.y = gm.GroundHeight(site) + 0.5f;
            gm.Pilot.Teleport(site, Quaternion.identity);
            yield return Run(1.5f);
            yield return Press(GKey.Summon);
            yield return Run(1.5f);
            {
                // se anota la distancia en el suelo y en 3D, y si la regla de antes (3D) la habría dejado subir
                float d3 = Vector3.Distance(gm.Pilot.transform.position, beast.transform.position);
                Log("tras llamarla con C: a " + Flat(gm.Pilot.transform.position, beast.transform.position).ToString("F2") +
                  " m en el suelo, " + d3.ToString("F2") + " m en 3D (la regla de antes pedía menos de " +
                  (beast.Radius + 4f).ToString("F2") + " m en 3D: " + (d3 < beast.Radius + 4f ? "sí salía" : "NO salía") + ")");
                Check(gm.Prompt != null && gm.Prompt.Contains(EsEn("[F] Subir", "[F] Get on")),
                      "tras llamarla con C sale «[F] Subir»");
                yield return Capture("09_llamada");
                // Mounts and dismounts again so the next step starts on foot.
                yield return Press(GKey.Mount);
                yield return Run(1.5f);
                Check(gm.Piloting, "tras llamarla, F la sube");
                yield return Press(GKey.Mount);
                yield return Run(1.5f);
            }

            // subirse andando alrededor de la bestia: a radio + 3 m, mirando hacia ella
            int around = 0;
            for (int a = 0; a < 360; a += 45)
            {
                Vector3 dirOut = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                Vector3 spot = beast.transform.position + dirOut * (beast.Radius + 3f);
                spot.y = gm.GroundHeight(spot) + 0.3f;
                gm.Pilot.Teleport(spot, Quaternion.LookRotation(-dirOut));
                yield return Run(0.5f);
                if (gm.Prompt != null && gm.Prompt.Contains(EsEn("[F] Subir", "[F] Get on"))) around++;
            }
            Check(around == 8, "a radio + 3 m sale «[F] Subir» por los 8 lados (" + around + " de 8)");

            // ------------------------------------------------ 5. Vuelta al mundo y Prueba de campo
            yield return FirstFight();

            // juego acelerado ANTES de cumplir «Prueba de campo»: el jugador nuevo no debe
            // vivir ningún evento del mundo
            int before = seenToasts.Count;
            List<string> evLog = new List<string>();
            // 30 real seconds at timeScale 6 is about 180 s of game time, the "~3 min" in the
            // check. Any frame with an active world event while still a novice is recorded.
            Time.timeScale = 6f;
            float f0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - f0 < 30f)
            {
                if (gm.Events != null && gm.Events.Active) evLog.Add("evento");
                yield return null;
            }
            // timeScale goes back to 1 before the check, so later steps run at normal speed even
            // if this one fails.
            Time.timeScale = 1f;
            Check(evLog.Count == 0, "jugador nuevo: en ~3 min de juego no empezó ningún evento del mundo");
            Log("avisos nuevos en esos 3 min: " + (seenToasts.Count - before));

            // Marks the first story step as done by editing the profile directly; Novice must turn
            // false as a result.
            gm.Profile.storyStep = 1;
            gm.Profile.storyStarted = true;
            if (gm.Profile.story != null) gm.Profile.story.complete = true;
            Check(!gm.Novice, "al cumplir «Prueba de campo» deja de ser jugador nuevo");
            // Up to 25 real seconds at 6x (about 150 s of game time) for an event to start now
            // that the player is no longer a novice.
            Time.timeScale = 6f;
            f0 = Time.realtimeSinceStartup;
            bool evStarted = false;
            while (Time.realtimeSinceStartup - f0 < 25f && !evStarted)
            {
                evStarted = gm.Events != null && gm.Events.Active;
                yield return null;
            }
            Time.timeScale = 1f;
            Check(evStarted, "después de «Prueba de campo» los eventos del mundo vuelven a salir");
            yield return Run(1f);
            yield return Capture("10_despues");

            yield return TitanKill();
            {
                // The night-hunt shop's first offer must read as the translated "2 fragmentos" in
                // the active language.
                string no = NightOffer0();
                Check(no == MecaBestias.L.T("2 fragmentos"), "la tienda de Cacería nocturna dice lo que da: «" + no + "»");
            }

            string spoke = "";
            // Comma-joined list of every tutorial id Watch recorded, for the report.
            foreach (string s in tutsShown) spoke += (spoke.Length > 0 ? ", " : "") + s;
            Log("tarjetas de tutorial que salieron: " + spoke);
            // Both verdicts come from state Watch gathered over the whole run, not just the last
            // step.
            Check(!tutPaused, "ninguna tarjeta de tutorial pausó el juego");
            Check(maxToasts <= 2, "nunca hubo más de 2 avisos a la vez (máximo visto: " + maxToasts + ")");

            // la especie nueva y la entrada del bestiario no salen enlazadas en un mismo aviso
            int dup = 0, lone = 0;
            foreach (string s in seenToasts)
            {
                if (s.StartsWith(EsEn("Nueva especie:", "New species:")) && s.Contains(EsEn("bestiario +", "bestiary +"))) dup++;
                if (s.StartsWith(EsEn("Bestiario · ", "Bestiary · ")) && s.Contains(EsEn(": Avistada", ": Sighted"))) lone++;
            }
            Log("avisos «Nueva especie + bestiario» juntos: " + dup + " · sueltos de avistamiento: " + lone);
            // Normal end of the run: writes the reports and quits.
            Finish();
        }

        /// <summary>«Prueba de campo»: entrega la misión, mira las salvajes cerca del pueblo, sigue la
        /// flecha, prueba la zona de caza tranquila y el duelo, la pelea contra dos lobos con el escudo
        /// de novato, la caída, la primera reparación gratis y las cámaras.</summary>
        IEnumerator FirstFight()
        {
            // TurnInStory returning null is reported as "could not be turned in", but the run goes
            // on to check the new mission anyway.
            string turned = gm.Missions.TurnInStory();
            yield return Run(1f);
            MissionState st = gm.Profile.story;
            Log("misión ahora: «" + (st != null ? st.title : "?") + "» · storyStep " + gm.Profile.storyStep +
              (turned == null ? " (no se pudo entregar)" : ""));
            // The next mission must be a KillAny type, and the player must still be a novice.
            Check(st != null && st.Type == MissionType.KillAny && gm.Novice, "«Prueba de campo» empieza y sigue siendo jugador nuevo");
            // Lets about 24 s of game time pass at 4x before the wild beasts near town are
            // surveyed.
            Time.timeScale = 4f;
            yield return Run(6f);
            Time.timeScale = 1f;

            // zoneMobs collects every pack member and alpha of every hunt zone, so the survey
            // below can split zone beasts from loose ones.
            Vector3 town = gm.World.townCenter;
            HashSet<BeastController> zoneMobs = new HashSet<BeastController>();
            if (HuntZones.Instance != null)
                foreach (HuntZones.Zone z in HuntZones.Instance.Zones)
                {
                    foreach (BeastController m in z.pack) zoneMobs.Add(m);
                    if (z.alpha != null) zoneMobs.Add(z.alpha);
                }
            int loose = 0, strong = 0, zoned = 0;
            string strongList = "", zoneList = "";
            // Only living, non-boss beasts within 250 m of the town centre are counted. Loose ones
            // must all be level 1; zone ones are only listed, with a note when a zone beast stands
            // outside its circle.
            foreach (BeastController b in gm.Spawner.All())
            {
                if (b == null || !b.IsAlive || b.IsBoss) continue;
                Vector3 p = b.transform.position;
                if (Flat(p, town) > 250f) continue;
                if (zoneMobs.Contains(b))
                {
                    zoned++;
                    zoneList += " " + b.species.name + " Nv " + b.data.level + (HuntZones.InAnyZone(p, 0f) ? "" : " (fuera del círculo)");
                }
                else
                {
                    loose++;
                    if (b.data.level != 1)
                    {
                        strong++;
                        strongList += " " + b.species.name + " Nv " + b.data.level + " a " + Flat(p, town).ToString("F0") + " m";
                    }
                }
            }
            // Fails both when no loose beast is near town and when any loose beast is above level
            // 1.
            Check(loose > 0 && strong == 0, "cerca del pueblo (< 250 m) las salvajes sueltas son de nivel 1 (" + loose + " vistas" +
                  (strong > 0 ? "; no:" + strongList : "") + ")");
            Log("de zonas de caza a menos de 250 m del pueblo (no cambian): " + zoned + (zoneList.Length > 0 ? " ·" + zoneList : ""));

            Vector3 wp; string wpL;
            bool hasWP = gm.Missions.TryGetWaypoint(out wp, out wpL);
            // The mission's target beast must be level 1. The arrow must point outside every zone,
            // and its label must end with the level tag.
            BeastController target = gm.Missions.NoviceTargetBeast;
            Check(hasWP && target != null && target.data.level == 1 && !HuntZones.InAnyZone(wp, 0f) && wpL.EndsWith(EsEn("Nv 1", "Lv 1")),
                  "la flecha de «Prueba de campo» apunta a «" + wpL + "» a " +
                  (hasWP ? Flat(gm.PlayerPosition, wp).ToString("F0") : "?") + " m (fuera de las zonas de caza)");
            // The target itself must be at least 50 m from any zone edge, a stricter margin than
            // the 0 m used for the waypoint.
            Check(target != null && !HuntZones.InAnyZone(target.transform.position, 50f),
                  "la bestia de la flecha no está dentro ni a menos de 50 m de la orilla de una zona de caza");
            int zoneTotal;
            // Zone beasts more than 3 m outside their circle are counted against the total. There
            // must be at least one zone beast and none outside.
            int outside = WildBeastAI.ZoneOutsideCount(3f, out zoneTotal);
            Check(zoneTotal > 0 && outside == 0,
                  "jugador nuevo: las bestias de zona de caza se quedan en su círculo (" + outside + " fuera de " + zoneTotal + ")");

            // These three run in this order and pass the same deployed beast along. FollowArrow
            // mounts it, CalmZone and NoviceDuel need it mounted, and each heals it when done.
            yield return FollowArrow();
            // CalmZone teleports the mounted beast into the hunt zone nearest town.
            yield return CalmZone();
            // NoviceDuel clears a spot 150 m out and fights one level-1 wild beast.
            yield return NoviceDuel();
            // The wolf setup below starts on foot, so the pilot dismounts first if still riding.
            if (gm.Piloting) { yield return Press(GKey.Mount); yield return Run(1f); }

            // un claro afuera del pueblo para la pelea contra dos lobos
            BeastController mine = gm.Deployed;
            Vector3 spot = Vector3.zero;
            bool found = false;
            // Tries a point 130 m from town every 20°. It takes the first one that is at least 1 m
            // above water, more than 40 m from any zone and at least 20 m outside town.
            for (int a = 0; a < 360 && !found; a += 20)
            {
                Vector3 p = town + Quaternion.Euler(0f, a, 0f) * Vector3.forward * 130f;
                p.y = gm.GroundHeight(p);
                if (p.y < gm.World.waterLevel + 1f || HuntZones.InAnyZone(p, 40f) || gm.IsInTown(p, 20f)) continue;
                spot = p; found = true;
            }
            Check(found && mine != null, "hay un claro afuera del pueblo para pelear");
            // Without a clearing or a beast the remaining fight, fall and camera steps cannot run,
            // so FirstFight returns.
            if (!found || mine == null) yield break;
            // The beast goes to the clearing and the pilot stands Radius + 2 m to its +x side,
            // facing -x toward it, so the Mount tap below reaches it.
            mine.TeleportTo(spot + Vector3.up * 0.5f, Quaternion.identity);
            Vector3 at = spot + new Vector3(mine.Radius + 2f, 0f, 0f);
            at.y = gm.GroundHeight(at) + 0.3f;
            gm.Pilot.Teleport(at, Quaternion.LookRotation(Vector3.left));
            yield return Run(1f);
            yield return Press(GKey.Mount);
            yield return Run(1.5f);
            Check(gm.Piloting, "montado afuera del pueblo, junto al claro");
            // Full health before the fight, so the 40% stop condition below measures damage from
            // this fight only.
            mine.Heal(1f);

            // Two level-3 colmillo wild beasts are spawned 22 m out at 60° and 150° around the
            // clearing, facing it and given WildBeastAI.
            List<BeastController> wolves = new List<BeastController>();
            for (int i = 0; i < 2; i++)
            {
                Vector3 wpos = spot + Quaternion.Euler(0f, 60f + i * 90f, 0f) * Vector3.forward * 22f;
                wpos.y = gm.GroundHeight(wpos) + 0.5f;
                BeastController w = BeastController.Spawn(WildSpawner.MakeWildData(3, "colmillo"),
                    Team.Wild, wpos, Quaternion.LookRotation(spot - wpos), false);
                w.gameObject.AddComponent<WildBeastAI>().Init(wpos, false);
                wolves.Add(w);
            }
            int maxAggro = 0;
            float hpStart = mine.data.hpFraction;
            // Logs every beast above level 1 within 200 m, so stray attackers that could disturb
            // the aggro count are on record.
            Log("cerca de la pelea (a menos de 200 m), sin contar las de nivel 1: " + Strong(spot, 200f));
            float fight0 = Time.realtimeSinceStartup;
            // Starts a watched window: hit counters reset and OnPlayerHurt begins logging.
            hits = 0; hitSum = 0f; hitBy.Clear(); logHits = true;
            // 12 s sin disparar: cuántas atacan a la vez
            while (Time.realtimeSinceStartup - fight0 < 12f && mine != null && mine.IsAlive && mine.data.hpFraction > 0.4f)
            {
                // The peak number of beasts attacking at once; with two wolves, a novice should
                // see exactly 1.
                maxAggro = Mathf.Max(maxAggro, WildBeastAI.AggroCount());
                yield return null;
            }
            logHits = false;
            string by = "";
            foreach (var kv in hitBy) by += "\n        " + kv.Key + ": " + kv.Value.ToString("F0");
            Log("golpes en la pelea: " + hits + " (" + hitSum.ToString("F0") + " de daño)" + (by.Length > 0 ? " · por fuente:" + by : ""));
            yield return Capture("11_pelea");
            // If the beast died, the shield cannot be tested and FirstFight ends after the failed
            // check.
            if (mine == null || !mine.IsAlive)
            {
                Check(false, "la pelea de prueba: Colmillo cayó antes de probar el escudo");
                yield break;
            }
            Log("pelea " + (Time.realtimeSinceStartup - fight0).ToString("F0") + " s sin disparar: atacando a la vez (máx.) " + maxAggro +
              " · vida de " + mine.data.DisplayName + " " + Mathf.RoundToInt(hpStart * 100f) + "% → " +
              Mathf.RoundToInt(mine.data.hpFraction * 100f) + "%");
            Check(maxAggro == 1, "jugador nuevo: de 2 lobos solo 1 ataca a la vez (máximo visto: " + maxAggro + ")");

            // escudo de novato: un golpe mortal la deja viva
            mine.TakeDamage(mine.stats.maxHp * 10f, mine.transform.position + Vector3.up, wolves[0]);
            yield return null;
            Check(mine != null && mine.IsAlive && Mathf.Abs(mine.data.hpFraction - 0.3f) < 0.02f && gm.Profile.noviceShieldUsed,
                  "escudo de novato: no cae y queda al " + (mine != null ? Mathf.RoundToInt(mine.data.hpFraction * 100f) : 0) + "%");
            // The big "ALMOST FELL" title must be showing, and the beast must be invulnerable for
            // the moment, so the second lethal hit right after must not kill it.
            Check(mine.Invulnerable && gm.BigTitle != null && gm.BigTitle.Contains(EsEn("CASI CAE", "ALMOST FELL")) && Time.time < gm.BigUntil,
                  "sale el aviso grande «" + gm.BigTitle + "» y 3 s sin daño");
            mine.TakeDamage(mine.stats.maxHp * 10f, mine.transform.position + Vector3.up, wolves[0]);
            Check(mine != null && mine.IsAlive, "durante el escudo otro golpe no la tumba");
            yield return Run(0.5f);
            yield return Capture("12_casi_cae");

            // fuera de pelea se repara sola
            foreach (BeastController w in wolves)
                if (w != null) Destroy(w.gameObject);
            int removed = 0;
            foreach (BeastController b in new List<BeastController>(gm.Spawner.All()))
                if (b != null && b.IsAlive && !wolves.Contains(b) && Flat(b.transform.position, mine.transform.position) < 120f)
                {
                    Destroy(b.gameObject);
                    removed++;
                }
            // Health is sampled at 0, 4 and 9 real seconds. The last 5 s must add more than 10
            // points. Example: 30% → 32% → 45% passes; 30% → 32% → 40% fails.
            float hpA = mine.data.hpFraction;
            yield return Run(4f);
            float hpB = mine != null ? mine.data.hpFraction : 0f;
            yield return Run(5f);
            float hpC = mine != null ? mine.data.hpFraction : 0f;
            Log("curación: quitadas " + removed + " salvajes más a menos de 120 m · " + Mathf.RoundToInt(hpA * 100f) + "% → " +
              Mathf.RoundToInt(hpB * 100f) + "% (4 s) → " + Mathf.RoundToInt(hpC * 100f) + "% (9 s) · último golpe hace " +
              (Time.time - mine.LastHurtTime).ToString("F1") + " s");
            Check(hpC > hpB + 0.1f, "fuera de pelea se repara sola (" + Mathf.RoundToInt(hpB * 100f) + "% → " +
                  Mathf.RoundToInt(hpC * 100f) + "% en 5 s)");

            // con el escudo ya usado cae
            BeastData data = mine.data;
            int credits0 = gm.Profile.credits;
            // With the shield spent, the same lethal hit must drop the beast. The deployed slot
            // must become empty and its health fraction near 0.
            mine.TakeDamage(mine.stats.maxHp * 10f, mine.transform.position + Vector3.up, null);
            yield return Run(1.5f);
            Check(gm.Deployed == null && data.hpFraction <= 0.001f, "con el escudo ya usado, " + data.DisplayName + " cae");
            Check(gm.BigTitle != null && gm.BigTitle.Contains(EsEn("CAYÓ", "FELL")) && Time.time < gm.BigUntil,
                  "aviso grande «" + gm.BigTitle + "» · " + (gm.BigSub ?? "").Replace("\n", " "));
            // After the fall the waypoint must point to the terminal; the label only has to start
            // with TerminalLabel.
            hasWP = gm.Missions.TryGetWaypoint(out wp, out wpL);
            Check(hasWP && wpL.StartsWith(MissionSystem.TerminalLabel), "la flecha lleva a «" + wpL + "»");
            // For 2 real seconds the camera turns 90° per second of unscaled time. Frames where
            // the goal arrow overlaps a panel while "FELL" is showing are counted.
            int fallFrames = 0, fallOver = 0;
            string fallWhat = null;
            float r0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - r0 < 2f)
            {
                gm.Cam.yaw += 90f * Time.unscaledDeltaTime;
                yield return null;
                if (GameHUD.GoalFrame >= Time.frameCount - 1)
                {
                    fallFrames++;
                    if (GameHUD.GoalOverPanel) { fallOver++; fallWhat = GameHUD.GoalOverWhat; }
                }
            }
            Check(fallFrames > 0 && fallOver == 0, "con «CAYÓ» en pantalla la flecha no queda detrás del letrero (" + fallOver +
                  " de " + fallFrames + " cuadros" + (fallWhat != null ? ": " + fallWhat : "") + ")");
            yield return Capture("13_cayo");

            // la primera reparación es gratis
            Check(gm.FirstRepairFree(data), "la primera reparación sale gratis");
            gm.OpenHangar();
            yield return Run(1.5f);
            Check(HangarUI.CurrentTabName == "Garaje",
                  "tras caer, el hangar abre en «Garaje y party», donde está «Reparar (gratis)» (" + HangarUI.CurrentTabName + ")");
            yield return Capture("14_reparar_gratis");
            // Repair must restore full health, leave credits unchanged, set firstRepairUsed and
            // put the beast back out deployed.
            gm.Repair(data);
            yield return Run(0.5f);
            Check(data.hpFraction >= 0.999f && gm.Profile.credits == credits0 && gm.Profile.firstRepairUsed,
                  "reparada sin gastar créditos (" + credits0 + " → " + gm.Profile.credits + ")");
            Check(gm.Deployed != null && gm.Deployed.data == data, "al repararla sale sola a la plataforma");
            // After one free repair the next one must no longer be free.
            Check(!gm.FirstRepairFree(data), "la siguiente reparación ya cuesta");
            gm.CloseHangar();
            yield return Run(1f);

            // The three camera tests run last because they move the pilot and beast freely and may
            // dismount or remount.
            yield return TerminalCamera();
            yield return TreeCamera();
            yield return OwnBeastCamera();
        }

        /// <summary>Fuerza dos titanes seguidos y los tumba: se acaba el evento, sale la frase,
        /// cuenta, se pide guardar y no hay errores nuevos.</summary>
        IEnumerator TitanKill()
        {
            // errs0 marks the error count before the titans, so any exception raised by the kill
            // flow fails the check.
            int errs0 = errors;
            for (int k = 0; k < 2; k++)
            {
                // Twice over, a titan event is forced and the test waits up to 8 real seconds for
                // Events.Titan to be set. If none appears, TitanKill stops with a failure.
                gm.Events.ForceTitan();
                BeastController t = null;
                float w0 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - w0 < 8f && (t = gm.Events.Titan) == null) yield return null;
                if (t == null) { Check(false, "titán " + (k + 1) + ": no salió"); yield break; }
                // Snapshots taken before the kill: save calls, titan kill count and number of
                // forged pieces. The check compares against these afterwards.
                int saves = GameManager.SaveCalls;
                int kills = gm.Profile.titansKilled;
                int forged = gm.Profile.forged.Count;
                Log("titán " + (k + 1) + ": " + t.species.name + " Nv " + t.data.level + " a " +
                  Flat(t.transform.position, gm.Pilot.transform.position).ToString("F0") + " m");
                // Ten times max HP with no attacker. The test then waits up to 3 real seconds for
                // the event to end.
                t.TakeDamage(t.stats.maxHp * 10f, t.transform.position + Vector3.up, null);
                w0 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - w0 < 3f && gm.Events.Active) yield return null;
                yield return Run(0.5f);
                bool said = Time.time < gm.SpeechUntil && gm.SpeechText != null && gm.SpeechText.StartsWith(EsEn("¡Lo logré!", "I did it!"));
                // Whether a forged piece dropped is only reported, not required.
                string piece = gm.Profile.forged.Count > forged ? "con pieza" : "sin pieza";
                // All must hold: event over, line spoken, kill count up by exactly one, at least
                // one save call, and no new errors.
                bool ok = !gm.Events.Active && said && gm.Profile.titansKilled == kills + 1 &&
                          GameManager.SaveCalls > saves && errors == errs0;
                Check(ok, "titán " + (k + 1) + " tumbado (" + piece + "): sale «" + gm.SpeechText + "», cuenta " +
                      gm.Profile.titansKilled + ", se pidió guardar " + (GameManager.SaveCalls - saves) +
                      " vez/veces, errores nuevos " + (errors - errs0));
                yield return Run(1f);
            }
        }

        /// <summary>
        /// Counts every Error and Exception message, but only the first three are copied into the
        /// report to keep it short.
        /// </summary>
        void OnLog(string msg, string stack, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error)
            {
                errors++;
                if (errors <= 3) Log("   ERROR: " + msg);
            }
        }

        /// <summary>Dueño de un duelo uno contra uno en un claro lejos de zonas y ruinas: la bestia
        /// del jugador nuevo contra una salvaje de nivel 1, apuntando con error y disparando a ratos.
        /// Si aun así gana con más de la mitad de la vida, el combate va bien.</summary>
        IEnumerator NoviceDuel()
        {
            // The duel needs a deployed beast. One Mount attempt is made if the pilot is on foot,
            // and the duel is failed if that does not work.
            BeastController mine = gm.Deployed;
            if (mine == null) { Check(false, "duelo 1 contra 1: no hay bestia"); yield break; }
            if (!gm.Piloting) { yield return Press(GKey.Mount); yield return Run(1.5f); }
            if (!gm.Piloting) { Check(false, "duelo 1 contra 1: no pude subirme"); yield break; }

            Vector3 c = gm.World.townCenter;
            Vector3 spot = Vector3.zero;
            bool found = false;
            // Points 150 m from town every 20°, starting at 10°. A point is kept only if it is at
            // least 1 m above water, more than 60 m from zones, at least 20 m outside town and at
            // least 160 m from every ruin.
            for (int a = 10; a < 370 && !found; a += 20)
            {
                Vector3 p = c + Quaternion.Euler(0f, a, 0f) * Vector3.forward * 150f;
                p.y = gm.GroundHeight(p);
                if (p.y < gm.World.waterLevel + 1f || HuntZones.InAnyZone(p, 60f) || gm.IsInTown(p, 20f)) continue;
                bool ruin = false;
                foreach (Vector3 r in gm.World.ruins)
                    if (Flat(r, p) < 160f) ruin = true;
                if (ruin) continue;
                spot = p; found = true;
            }
            if (!found) { Check(false, "duelo 1 contra 1: no encontré un claro lejos de zonas y ruinas"); yield break; }
            yield return TeleportMounted(spot);

            // quita lo que estorbe cerca
            foreach (BeastController b in new List<BeastController>(gm.Spawner.All()))
                if (b != null && b.IsAlive && Flat(b.transform.position, spot) < 200f)
                    Destroy(b.gameObject);
            // One frame lets the Destroy calls take effect before the foe is spawned.
            yield return null;

            mine.Heal(1f);
            // The foe is a level-1 colmillo placed 24 m away at 40°, facing the spot. It is given
            // WildBeastAI, hooked to the game's wild-kill handler and adopted by the spawner.
            Vector3 fp = spot + Quaternion.Euler(0f, 40f, 0f) * Vector3.forward * 24f;
            fp.y = gm.GroundHeight(fp) + 0.5f;
            BeastController foe = BeastController.Spawn(WildSpawner.MakeWildData(1, "colmillo"),
                Team.Wild, fp, Quaternion.LookRotation(spot - fp), false);
            foe.gameObject.AddComponent<WildBeastAI>().Init(fp, false);
            foe.Died += gm.OnWildKilled;
            gm.Spawner.AdoptExtra(foe);

            hits = 0; hitSum = 0f; hitBy.Clear(); logHits = true;
            Log("duelo 1 contra 1: Colmillo Nv 1 (vida " + Mathf.RoundToInt(mine.stats.maxHp) +
              ") contra salvaje Colmillo Nv 1 (vida " + Mathf.RoundToInt(foe.stats.maxHp) + "), jugando mal…");
            float d0 = Time.realtimeSinceStartup;
            float minHp = 1f;
            float aimErr = 0f, errT = 0f;
            // Runs up to 60 real seconds, until one side is destroyed or dead.
            while (Time.realtimeSinceStartup - d0 < 60f && foe != null && foe.IsAlive && mine != null && mine.IsAlive)
            {
                float el = Time.realtimeSinceStartup - d0;
                // A new aim error between -6° and +6° every 0.7 s, so the misses come in
                // stretches. Example: at 2.0 s a new error is drawn and kept until 2.7 s.
                if (el > errT) { errT = el + 0.7f; aimErr = Random.Range(-6f, 6f); }   // por ráfagas, no al azar cada cuadro
                Vector3 eye = gm.Cam.transform.position;
                // Aims from the camera at the foe's mid-height: yaw from atan2(x, z), pitch from
                // the drop over the flat distance, clamped to -30°..60°. Example: 10 m ahead and 2
                // m lower gives about 11.3° pitch.
                Vector3 to = foe.transform.position + Vector3.up * foe.Height * 0.5f - eye;
                float f = new Vector2(to.x, to.z).magnitude;
                gm.Cam.yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg + aimErr;
                gm.Cam.pitch = Mathf.Clamp(Mathf.Atan2(-to.y, f) * Mathf.Rad2Deg, -30f, 60f);
                // dispara a ratos: pasado el primer segundo y medio, un segundo sí y otro no
                BotInput.Fire = el > 1.5f && ((int)el) % 2 == 0;
                minHp = Mathf.Min(minHp, mine.data.hpFraction);
                yield return null;
            }
            BotInput.Fire = false; logHits = false;
            float secs = Time.realtimeSinceStartup - d0;
            // A destroyed foe (null) counts as a win, the same as a dead one.
            bool won = foe == null || !foe.IsAlive;
            float end = mine != null ? mine.data.hpFraction : 0f;
            string by = "";
            foreach (var kv in hitBy) by += "\n        " + kv.Key + ": " + kv.Value.ToString("F0");
            Log("duelo: " + (won ? "la derribó" : "NO la derribó") + " en " + secs.ToString("F0") + " s · vida al final " +
              Mathf.RoundToInt(end * 100f) + "% (mínima " + Mathf.RoundToInt(minHp * 100f) + "%) · golpes recibidos " +
              hits + " (" + hitSum.ToString("F0") + " de daño)" + (by.Length > 0 ? " · por fuente:" + by : ""));
            yield return Capture("10e_duelo");
            // Passes only if the foe went down and the player's beast never dropped to half health
            // or below.
            Check(won && minHp > 0.5f,
                  "jugador nuevo: Colmillo Nv 1 contra una salvaje de nivel 1, jugando mal, gana con más de la mitad de la vida (" +
                  Mathf.RoundToInt(minHp * 100f) + "% como mínimo, " + secs.ToString("F0") + " s)");
            // deja a la bestia como estaba para seguir con lo de después
            if (foe != null) Destroy(foe.gameObject);
            if (mine != null) mine.Heal(1f);
        }

        /// <summary>Bestias de nivel por encima de 1 a menos de r metros de p, con lo que es cada una.</summary>
        string Strong(Vector3 p, float r)
        {
            // Keeps only living beasts above level 1 within r metres of p. The label is chosen in
            // a fixed order: ruin guardian (guardianIndex ≥ 0), then zone mob, boss, event elite,
            // else loose.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int n = 0;
            foreach (BeastController b in gm.Spawner.All())
            {
                if (b == null || !b.IsAlive || b.data.level <= 1) continue;
                float d = Flat(b.transform.position, p);
                if (d > r) continue;
                WildBeastAI ai = b.GetComponent<WildBeastAI>();
                string kind = b.guardianIndex >= 0 ? "guardián de la ruina «" + gm.World.ruinNames[b.guardianIndex] +
                                                     "» (a " + Flat(gm.World.ruins[b.guardianIndex], p).ToString("F0") + " m)"
                            : (ai != null && ai.zoneMob) ? "de zona de caza"
                            : b.IsBoss ? "jefe" : b.elite ? "élite de evento" : "suelta";
                sb.Append("\n        " + b.species.name + " Nv " + b.data.level + " · " + kind + " · a " + d.ToString("F0") +
                          " m" + ((ai != null && ai.IsAggro) ? " · ATACANDO" : ""));
                n++;
            }
            // Returns "ninguna", or the count followed directly by one indented line per beast.
            return n == 0 ? "ninguna" : (n + sb.ToString());
        }

        IEnumerator TeleportMounted(Vector3 p)
        {
            // Moves the deployed beast to p at ground height plus 0.5 m, then waits 1.5 real
            // seconds. It does nothing without a deployed beast.
            BeastController mine = gm.Deployed;
            if (mine == null) yield break;
            p.y = gm.GroundHeight(p) + 0.5f;
            mine.TeleportTo(p, Quaternion.identity);
            yield return Run(1.5f);
        }

        /// <summary>Un sitio con nieve a entre 120 y 450 m del pueblo, fuera de agua y de zonas de caza.</summary>
        bool SnowSpot(out Vector3 best)
        {
            best = Vector3.zero;
            bool found = false;
            Vector3 twn = gm.World.townCenter;
            // Searches rings from 120 m to 450 m in 20 m steps, 8° apart, nearest ring first. The
            // first hit is therefore the Tundra point closest to town in this scan.
            for (float a = 120f; a <= 450f && !found; a += 20f)
                for (int k = 0; k < 360 && !found; k += 8)
                {
                    Vector3 p = twn + Quaternion.Euler(0f, k, 0f) * Vector3.forward * a;
                    float vv;
                    if (WorldGenerator.BiomeAt(p, out vv) != Biome.Tundra) continue;
                    // Rejects points within 10 m of a hunt zone or less than 0.5 m above the water
                    // level.
                    if (HuntZones.InAnyZone(p, 10f) || gm.GroundHeight(p) < gm.World.waterLevel + 0.5f) continue;
                    best = p; found = true;
                }
            return found;
        }

        /// <summary>El jugador nuevo dentro de una zona de caza junto a una de sus bestias: nadie de la
        /// zona ataca si no le pegas; si le pegas, esa sí; y ninguna sale de su círculo.</summary>
        IEnumerator CalmZone()
        {
            // Picks, across all zones, the living pack member closest to the town centre; its zone
            // is the one tested.
            BeastController mine = gm.Deployed;
            HuntZones.Zone zone = null;
            BeastController zb = null;
            if (HuntZones.Instance != null && mine != null)
            {
                float bd = float.MaxValue;
                foreach (HuntZones.Zone z in HuntZones.Instance.Zones)
                    foreach (BeastController m in z.pack)
                    {
                        if (m == null || !m.IsAlive) continue;
                        float dm = Flat(m.transform.position, gm.World.townCenter);
                        if (dm < bd) { bd = dm; zone = z; zb = m; }
                    }
            }
            if (zb == null) { Check(false, "zona de caza tranquila: no hay bestias de zona cerca"); yield break; }
            // hacia el MEDIO de la zona, no hacia la orilla
            Vector3 toCenter = zone.center - zb.transform.position; toCenter.y = 0f;
            Vector3 spot = zb.transform.position + (toCenter.sqrMagnitude > 1f ? toCenter.normalized : Vector3.forward) * 18f;
            spot.y = gm.GroundHeight(spot) + 0.5f;
            // The player's beast faces the zone beast, is healed, and stays put for 8 real seconds
            // while the peak zone aggro count is recorded.
            mine.TeleportTo(spot, Quaternion.LookRotation(zb.transform.position - spot));
            mine.Heal(1f);
            float hp0 = mine.data.hpFraction;
            float f0 = Time.realtimeSinceStartup;
            int za = 0;
            while (Time.realtimeSinceStartup - f0 < 8f) { za = Mathf.Max(za, WildBeastAI.ZoneAggroCount()); yield return null; }
            yield return Capture("10c_zona_tranquila");
            Log("dentro de «" + zone.name + "» (Nv " + zone.min + "-" + zone.max + ") 8 s junto a " +
              zb.species.name + " Nv " + zb.data.level + ": atacando " + za + " · vida " +
              Mathf.RoundToInt(hp0 * 100f) + "% → " + Mathf.RoundToInt(mine.data.hpFraction * 100f) + "%");
            // No zone beast may attack during those 8 s, since nothing has hit them.
            Check(za == 0, "jugador nuevo: dentro de la zona de caza nadie de la zona ataca si no le pegas");
            // y si le pegas, esa sí te ataca
            if (zb != null && zb.IsAlive)
            {
                // A 1-point hit from the player's beast. LastAttacker is set by hand if the damage
                // call left it empty, so the zone beast has a target.
                zb.TakeDamage(1f, zb.transform.position + Vector3.up, mine);
                if (zb.LastAttacker == null) zb.LastAttacker = mine;
            }
            f0 = Time.realtimeSinceStartup;
            bool fought = false;
            // The struck zone beast must turn aggressive within 3 real seconds.
            while (Time.realtimeSinceStartup - f0 < 3f && !fought) { fought = WildBeastAI.ZoneAggroCount() > 0; yield return null; }
            Check(fought, "si le pegas a una bestia de la zona, esa sí te ataca");
            // lo que tampoco pueden es salir del círculo
            int outside = WildBeastAI.ZoneOutsideCount(3f, out int nz);
            Check(outside == 0, "y ninguna sale de su círculo (" + outside + " fuera de " + nz + ")");
            if (zb != null) Destroy(zb.gameObject);          // la que seguía al jugador, para que no estorbe
            // The beast is healed again so the next step starts from full health.
            mine.Heal(1f);
            yield return Run(0.5f);
        }

        void Finish()
        {
            // Input is handed back and timeScale is reset, in case an earlier step ended early.
            BotInput.Active = false;
            BotInput.Move = Vector2.zero;
            Time.timeScale = 1f;
            // Translation reports are written only for English runs.
            if (MecaBestias.L.En)
            {
                // lo que NO está en el diccionario y ningún L.T traducía: aquí se ve si falta algo
                List<string> miss = new List<string>(MecaBestias.L.Missing);
                miss.Sort();
                File.WriteAllLines(Path.Combine(outDir, "faltan_en.txt"), miss, new UTF8Encoding(true));
                // lo de la pantalla que se dibujó y tiene pinta de seguir en español
                List<string> esp = new List<string>();
                // Matches letters that occur in Spanish but not in English (ñ ¿ ¡) or common short
                // Spanish words as whole words. It is applied only to log lines from toasts,
                // radio, prompts and banners, to list on-screen text that still looks Spanish.
                System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(
                    "[ñ¿¡]|\\b(de|del|la|las|los|el|que|con|para|tu|una|por|sin|ya|más|está|hay)\\b");
                foreach (string s in log)
                    if ((s.Contains("aviso: ") || s.Contains("radio: ") || s.Contains("letrero: ") ||
                         s.Contains("banner: ")) && re.IsMatch(s))
                        esp.Add(s);
                File.WriteAllLines(Path.Combine(outDir, "espanol_en.txt"), esp, new UTF8Encoding(true));
                Log("INFO  inglés: " + miss.Count + " textos sin traducción, " + esp.Count + " líneas de pantalla con pinta de español (faltan_en.txt, espanol_en.txt)");
            }
            // lo que ya se traduce antes de que el jugador elija idioma
            List<string> early = new List<string>(MecaBestias.L.Early);
            early.Sort();
            File.WriteAllLines(Path.Combine(outDir, "antes_de_elegir.txt"), early, new UTF8Encoding(true));
            // Restores the language preference saved in Boot, or removes the key if there was
            // none, and saves to disk.
            if (oldLang == int.MinValue) PlayerPrefs.DeleteKey("mb_lang");
            else PlayerPrefs.SetInt("mb_lang", oldLang);
            PlayerPrefs.Save();
            // The verdict goes at the very top of resultado.txt.
            log.Insert(0, fails == 0 ? "RESULTADO: TODO BIEN" : "RESULTADO: " + fails + " FALLA(S)");
            File.WriteAllLines(Path.Combine(outDir, "resultado.txt"), log, new UTF8Encoding(true));
            // Quit ends the built player once the reports are written.
            Application.Quit();
        }

        /// <summary>Si no hay bestia desplegada (la tumbó un derribo), se repara antes de seguir.</summary>
        IEnumerator EnsureBeast(BeastData d)
        {
            // Does nothing if a beast is deployed or no data is given; otherwise repairs that
            // beast and waits 2 real seconds.
            if (gm.Deployed != null || d == null) yield break;
            Log("   la bestia no estaba desplegada (¿cayó?): se repara para seguir");
            gm.Repair(d);
            yield return Run(2f);
        }

        /// <summary>La copa de árbol (capa 30) en la que está la cámara, si alguno de sus dibujos se ve.</summary>
        string CamInCrown()
        {
            // Small 0.15 m sphere at the camera on the camera-only mask, including triggers
            // because the crown colliders are triggers. A hit counts only if some enabled renderer
            // under the collider's parent is still drawn; crowns whose renderers are all turned
            // off are ignored.
            foreach (Collider h in Physics.OverlapSphere(gm.Cam.transform.position, 0.15f, CameraOnly.Mask, QueryTriggerInteraction.Collide))
            {
                Transform tree = h.transform.parent;
                if (tree == null) continue;
                foreach (Renderer r in tree.GetComponentsInChildren<Renderer>())
                    if (r.enabled && !r.forceRenderingOff) return tree.name;
            }
            return null;
        }

        /// <summary>Cámara junto a los árboles: a pie de espaldas a varios troncos y montado cruzando
        /// un bosque, con y sin copas, contando cuadros dentro de una copa y brincos de la cámara.</summary>
        IEnumerator TreeCamera()
        {
            // Crowns are the trigger capsule colliders on CameraOnly.Layer. If there are none, or
            // no beast is deployed, the test fails or returns.
            List<CapsuleCollider> crowns = new List<CapsuleCollider>();
            foreach (CapsuleCollider cc in Object.FindObjectsByType<CapsuleCollider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (cc.isTrigger && cc.gameObject.layer == CameraOnly.Layer) crowns.Add(cc);
            Check(crowns.Count > 0, "los árboles tienen copa que frena a la cámara (" + crowns.Count + " copas)");
            if (crowns.Count == 0 || gm.Deployed == null) yield break;
            // Stored so OwnBeastCamera can repair this beast if it goes down here.
            myData = gm.Deployed.data;
            if (gm.Piloting) { yield return Press(GKey.Mount); yield return Run(1f); }

            // el sitio más poblado de árboles cerca del pueblo, fuera de zonas y agua
            CapsuleCollider densest = null;
            int most = 0;
            // Samples about 400 crowns: step = count / 400, at least 1 (e.g. 2000 crowns → every
            // 5th). Crowns are skipped within town+30 m, beyond 240 m from the town centre, within
            // 30 m of a zone, or less than 1 m above water.
            for (int j = 0; j < crowns.Count; j += Mathf.Max(1, crowns.Count / 400))
            {
                Vector3 c = crowns[j].transform.position;
                if (gm.IsInTown(c, 30f) || Flat(c, gm.World.townCenter) > 240f || HuntZones.InAnyZone(c, 30f) ||
                    gm.GroundHeight(c) < gm.World.waterLevel + 1f) continue;
                int n = 0;
                foreach (CapsuleCollider o in crowns)
                    if ((o.transform.position - c).sqrMagnitude < 196f) n++;
                if (n > most) { most = n; densest = crowns[j]; }
            }
            if (densest == null) { Check(false, "copas: no encontré un bosque afuera del pueblo"); yield break; }
            Vector3 forest = densest.transform.position;
            Log("bosque de prueba en " + forest.ToString("F0") + " (" + most + " árboles a menos de 14 m)");

            // Crowns sorted by distance to the forest centre, so the standing test uses the
            // closest trees first.
            List<CapsuleCollider> near = new List<CapsuleCollider>(crowns);
            near.Sort((a, b) => (a.transform.position - forest).sqrMagnitude.CompareTo((b.transform.position - forest).sqrMagnitude));
            int frames = 0, inside = 0, hidden = 0, tried = 0;
            string what = null;
            // Up to 8 trees. The pilot stands 1.2 m from the trunk in direction tried × 45° and
            // faces outward, with the camera yaw set to the same direction, so the trunk is behind
            // the camera at 35° pitch.
            for (int i = 0; i < near.Count && tried < 8; i++)
            {
                Transform tree = near[i].transform.parent;
                if (tree == null) continue;
                Vector3 dir = Quaternion.Euler(0f, tried * 45f, 0f) * Vector3.forward;
                Vector3 spot = tree.position + dir * 1.2f;
                spot.y = gm.GroundHeight(spot) + 0.3f;
                // Blocked spots are skipped without using up one of the 8 tries.
                if (SpotBlocked(spot)) continue;
                tried++;
                gm.Pilot.Teleport(spot, Quaternion.LookRotation(dir));
                gm.Cam.yaw = tried * 45f - 45f;
                gm.Cam.pitch = 35f;
                float r0 = Time.realtimeSinceStartup;
                // 0.8 real seconds per tree, counting frames, frames where the camera hid a crown,
                // and frames inside a drawn crown.
                while (Time.realtimeSinceStartup - r0 < 0.8f)
                {
                    yield return null;
                    frames++;
                    if (gm.Cam.HiddenCrowns > 0) hidden++;
                    string s = CamInCrown();
                    if (s != null) { inside++; what = s; }
                }
                if (tried == 1) yield return Capture("16_camara_arbol_a_pie");
            }
            Check(tried > 0 && frames > 0 && inside == 0, "a pie de espaldas a " + tried +
                  " árboles la cámara nunca queda dentro de una copa que se ve (" + inside + " de " + frames + " cuadros" +
                  (what != null ? ": «" + what + "»" : "") + ")");
            Log("   a pie: copa escondida en " + hidden + " de " + frames + " cuadros");

            // montado cruzando el bosque: primero con copas y luego sin ellas, para comparar los brincos
            BeastController mine = gm.Deployed;
            // Index 0 is the pass with crown colliders on, index 1 the pass with them off. Both
            // passes use the same route so the camera jumps can be compared.
            int[] snaps = new int[2];
            int[] inC = new int[2];
            int[] hid = new int[2];
            int[] fr = new int[2];
            for (int pass = 0; pass < 2; pass++)
            {
                if (pass == 1)
                    foreach (CapsuleCollider cc in crowns) cc.enabled = false;
                BotInput.Move = Vector2.zero;
                // Up to three dismount taps with waits between them, since a tap may not take on
                // the first try.
                for (int k = 0; k < 3 && gm.Piloting; k++)
                {
                    yield return Run(1.5f);
                    yield return Press(GKey.Mount);
                    yield return Run(0.8f);
                }
                // Repairs the beast if it fell earlier. Without one the forest crossing fails and
                // the loop ends.
                yield return EnsureBeast(myData);
                mine = gm.Deployed;
                if (mine == null) { Check(false, "copas: no hay bestia desplegada para cruzar el bosque"); break; }
                mine.Heal(1f);
                // Starts 30 m south of the forest. If blocked, the point turns around the forest
                // in 30° steps until a free one is found or the turn is complete.
                Vector3 start = forest + Vector3.back * 30f;
                start.y = gm.GroundHeight(start);
                for (int a = 0; a < 360 && SpotBlocked(start); a += 30)
                {
                    start = forest + Quaternion.Euler(0f, a, 0f) * Vector3.back * 30f;
                    start.y = gm.GroundHeight(start);
                }
                Vector3 toF = forest - start; toF.y = 0f;
                mine.TeleportTo(start + Vector3.up * 0.5f, Quaternion.LookRotation(toF));
                // The pilot is placed behind the beast, Radius + 2 m back along the approach, so
                // the Mount tap reaches it.
                Vector3 at = start - toF.normalized * (mine.Radius + 2f);
                at.y = gm.GroundHeight(at) + 0.3f;
                gm.Pilot.Teleport(at, Quaternion.LookRotation(toF));
                yield return Run(0.8f);
                yield return Press(GKey.Mount);
                yield return Run(1.2f);
                if (!gm.Piloting || gm.Deployed == null) { Check(false, "copas: no me pude subir junto al bosque"); break; }
                mine = gm.Deployed;
                // The camera looks along the approach at 18° pitch, and the beast is driven
                // forward for 7 real seconds.
                gm.Cam.yaw = Mathf.Atan2(toF.x, toF.z) * Mathf.Rad2Deg;
                gm.Cam.pitch = 18f;
                BotInput.Move = new Vector2(0f, 1f);
                float lastDist = -1f;
                float c0 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - c0 < 7f)
                {
                    yield return null;
                    fr[pass]++;
                    Vector3 pivot = mine.transform.position + Vector3.up * gm.Cam.height;
                    float dist = Vector3.Distance(gm.Cam.transform.position, pivot);
                    // A jump is a frame where the camera-to-pivot distance drops below 70% of the
                    // last one and by more than 1 m. Example: 6 m → 4 m counts; 2 m → 1.3 m does
                    // not (only 0.7 m).
                    if (lastDist > 0f && dist < lastDist * 0.7f && lastDist - dist > 1f) snaps[pass]++;
                    lastDist = dist;
                    if (gm.Cam.HiddenCrowns > 0) hid[pass]++;
                    // Crown containment is checked only in the first pass, because with the
                    // colliders off the overlap query cannot find them.
                    if (pass == 0 && CamInCrown() != null) inC[pass]++;
                }
                BotInput.Move = Vector2.zero;
                if (pass == 0) yield return Capture("17_camara_bosque_montado");
            }
            // Crown colliders are switched back on whatever happened in the passes.
            foreach (CapsuleCollider cc in crowns) cc.enabled = true;
            Check(fr[0] > 0 && inC[0] == 0, "montado cruzando el bosque la cámara nunca queda dentro de una copa que se ve (" +
                  inC[0] + " de " + fr[0] + " cuadros)");
            Log("   brincos de la cámara al cruzar el bosque: con copas " + snaps[0] + " en " + fr[0] + " cuadros · sin copas " +
              snaps[1] + " en " + fr[1] + " · copa escondida en " + hid[0] + " cuadros");
            // Jumps with crowns may exceed jumps without them by at most 3.
            Check(snaps[0] <= snaps[1] + 3, "con las copas la cámara no brinca mucho más que sin ellas (" + snaps[0] + " contra " + snaps[1] + ")");
        }

        /// <summary>La cámara junto a tu propia bestia: a pie pegado a ella por 8 lados y montado con el
        /// zoom más cerca, nunca queda dentro de su caja.</summary>
        IEnumerator OwnBeastCamera()
        {
            // Gets off the beast (up to three taps) and makes sure one is deployed, repairing
            // myData if needed.
            BotInput.Move = Vector2.zero;
            for (int k = 0; k < 3 && gm.Piloting; k++)
            {
                yield return Run(1.5f);
                yield return Press(GKey.Mount);
                yield return Run(1f);
            }
            yield return EnsureBeast(myData);
            BeastController b = gm.Deployed;
            if (b == null) { Check(false, "cámara y tu bestia: no hay bestia desplegada"); yield break; }
            Vector3 town = gm.World.townCenter;
            Vector3 spot = Vector3.zero;
            bool found = false;
            // A spot 120 m from town, tried every 20° from 10°. It must be at least 1 m above
            // water, more than 40 m from zones, 20 m outside town, and free of obstacles for the
            // pilot.
            for (int a = 10; a < 370 && !found; a += 20)
            {
                Vector3 p = town + Quaternion.Euler(0f, a, 0f) * Vector3.forward * 120f;
                p.y = gm.GroundHeight(p);
                if (p.y < gm.World.waterLevel + 1f || HuntZones.InAnyZone(p, 40f) || gm.IsInTown(p, 20f) || SpotBlocked(p)) continue;
                spot = p; found = true;
            }
            if (!found) { Check(false, "cámara y tu bestia: no encontré un claro"); yield break; }
            b.TeleportTo(spot + Vector3.up * 0.5f, Quaternion.identity);
            yield return Run(1f);
            string box = gm.Cam.BoxInfo(b.transform);
            Log("caja de tu bestia: " + box);
            Bounds own;
            // The beast's own box must be between 0.5 and 1.4 times its Height tall. Example:
            // Height 4 m accepts 2 m to 5.6 m.
            bool sized = gm.Cam.OwnBox(b.transform, out own) && own.size.y >= b.Height * 0.5f && own.size.y <= b.Height * 1.4f;
            Check(sized, "la caja de tu bestia mide su cuerpo (" + box + ")");

            int frames = 0, inside = 0;
            string whenAt = null;
            // Eight sides 45° apart. The pilot stands Radius + 0.6 m out facing away, and the
            // camera yaw matches, so the beast is right behind the camera at 10° pitch for 0.6 s
            // each.
            for (int k = 0; k < 360; k += 45)
            {
                Vector3 dir = Quaternion.Euler(0f, k, 0f) * Vector3.forward;
                Vector3 at = b.transform.position + dir * (b.Radius + 0.6f);
                at.y = gm.GroundHeight(at) + 0.3f;
                gm.Pilot.Teleport(at, Quaternion.LookRotation(dir));
                gm.Cam.yaw = k;
                gm.Cam.pitch = 10f;
                float r0 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - r0 < 0.6f)
                {
                    yield return null;
                    frames++;
                    // Zero margin: only a camera position strictly inside the beast's own box
                    // counts.
                    if (gm.Cam.InOwnBox(b.transform, gm.Cam.transform.position, 0f)) { inside++; whenAt = "lado " + k + "°"; }
                }
                if (k == 180) yield return Capture("18_camara_junto_a_tu_bestia");
            }
            Check(frames > 0 && inside == 0, "a pie pegado a tu bestia (8 lados, de espaldas) la cámara nunca queda dentro de ella (" +
                  inside + " de " + frames + " cuadros" + (whenAt != null ? ", " + whenAt : "") + ")");

            // Mounts from the +x side, facing -x toward the beast.
            Vector3 side = b.transform.position + Vector3.right * (b.Radius + 2f);
            side.y = gm.GroundHeight(side) + 0.3f;
            gm.Pilot.Teleport(side, Quaternion.LookRotation(Vector3.left));
            yield return Run(0.8f);
            yield return Press(GKey.Mount);
            yield return Run(1.2f);
            if (!gm.Piloting || gm.Deployed == null) { Check(false, "cámara y tu bestia: no me pude subir"); yield break; }
            b = gm.Deployed;
            // The player's zoom is saved, the closest zoom is forced, and the saved value is put
            // back after the sweep.
            float keep = gm.Cam.DesiredDistance;
            gm.Cam.DesiredDistance = gm.Cam.minDistance;
            frames = 0; inside = 0; whenAt = null;
            // 3 pitches × 12 yaws × 0.2 s is about 7.2 real seconds of frames checked against the
            // beast's box.
            float[] pitches = { -20f, 10f, 40f };
            foreach (float pitch in pitches)
                for (int a = 0; a < 360; a += 30)
                {
                    gm.Cam.yaw = a;
                    gm.Cam.pitch = pitch;
                    float d0 = Time.realtimeSinceStartup;
                    while (Time.realtimeSinceStartup - d0 < 0.2f)
                    {
                        yield return null;
                        frames++;
                        if (gm.Cam.InOwnBox(b.transform, gm.Cam.transform.position, 0f))
                        { inside++; whenAt = "giro " + a + "°, altura " + pitch + "°"; }
                    }
                }
            yield return Capture("19_camara_montado_zoom_cerca");
            gm.Cam.DesiredDistance = keep;
            Check(frames > 0 && inside == 0, "montado con el zoom más cerca, dando la vuelta a 3 alturas, la cámara nunca queda dentro de tu bestia (" +
                  inside + " de " + frames + " cuadros" + (whenAt != null ? ", " + whenAt : "") + ")");
        }

        /// <summary>El objeto sólido (ni el piloto ni la bestia) en el que está metida la cámara, o null.</summary>
        string CamInside(out Collider hitC)
        {
            // Returns the first solid collider overlapping a 0.15 m sphere at the camera, skipping
            // pilot and beast. The collider is passed out so callers can log its bounds.
            hitC = null;
            foreach (Collider c in Physics.OverlapSphere(gm.Cam.transform.position, 0.15f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (c.transform.IsChildOf(gm.Pilot.transform)) continue;
                if (gm.Deployed != null && c.transform.IsChildOf(gm.Deployed.transform)) continue;
                hitC = c;
                return c.name + (c.transform.parent != null ? " (de " + c.transform.parent.name + ")" : "");
            }
            return null;
        }

        /// <summary>Los dibujos en cuya caja está la cámara (sin partículas, estelas ni líneas, ni el
        /// piloto ni la bestia, ni cajas de más de 60 m); con MeshCollider se mira dentro de la malla.</summary>
        string CamInsideDrawing()
        {
            Vector3 cp = gm.Cam.transform.position;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Every active renderer in the scene is searched on each call. Particles, trails and
            // lines are skipped.
            foreach (Renderer v in Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (!v.enabled || v.forceRenderingOff) continue;
                if (v is ParticleSystemRenderer || v is TrailRenderer || v is LineRenderer) continue;
                if (v.transform.IsChildOf(gm.Pilot.transform)) continue;
                if (gm.Deployed != null && v.transform.IsChildOf(gm.Deployed.transform)) continue;
                Bounds b = v.bounds;
                // Boxes wider than 60 m in x or z are skipped before the containment test.
                if (b.size.x > 60f || b.size.z > 60f) continue;
                if (!b.Contains(cp)) continue;
                // An axis-aligned box is coarse, so when the renderer also has a MeshCollider the
                // point must pass InsideMesh too.
                MeshCollider mc = v.GetComponent<MeshCollider>();
                if (mc != null && !InsideMesh(mc, cp)) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(v.name).Append(v.transform.parent != null ? " (de " + v.transform.parent.name + ")" : "");
                // The name list stops growing after 300 characters.
                if (sb.Length > 300) break;
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        /// <summary>¿Hay algo sólido (que no sea terreno, el piloto ni la bestia) donde quedaría el piloto?</summary>
        bool SpotBlocked(Vector3 p)
        {
            // A capsule 0.45 m wide from 0.5 m to 1.8 m above p stands in for the pilot's body.
            // Terrain, the pilot and the deployed beast do not count as blocking.
            foreach (Collider c in Physics.OverlapCapsule(p + Vector3.up * 0.5f, p + Vector3.up * 1.8f, 0.45f,
                     Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (c is TerrainCollider) continue;
                if (c.transform.IsChildOf(gm.Pilot.transform)) continue;
                if (gm.Deployed != null && c.transform.IsChildOf(gm.Deployed.transform)) continue;
                return true;
            }
            return false;
        }

        /// <summary>P dentro de la malla: rayos desde el punto a los 6 lados contando los que salen
        /// por la cara de atrás.</summary>
        static bool InsideMesh(MeshCollider mc, Vector3 p)
        {
            // Back-face hits are enabled only for these rays, and the previous setting is restored
            // before returning.
            bool oldBack = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            Vector3[] dirs = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
            int hit = 0;
            foreach (Vector3 d in dirs)
            {
                float best = float.MaxValue; Vector3 nrm = Vector3.zero;
                foreach (RaycastHit r in Physics.RaycastAll(p, d, 200f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    if (r.collider == mc && r.distance < best) { best = r.distance; nrm = r.normal; }
                // A normal pointing along the ray (dot > 0) means the ray left through a back
                // face, so p is inside along that axis.
                if (best < float.MaxValue && Vector3.Dot(nrm, d) > 0f) hit++;
            }
            Physics.queriesHitBackfaces = oldBack;
            // At least 4 of the 6 axes must agree. A point inside a closed box scores 6; a point
            // beside it scores 0, since hits are front faces or misses.
            return hit >= 4;
        }

        /// <summary>Desde el inicio anda a la derecha, la izquierda y atrás: la cámara nunca debe
        /// quedar dentro de algo ni dentro del dibujo de algo. Al final vuelve a donde estaba.</summary>
        IEnumerator StartRouteCamera()
        {
            // The starting pose and camera angles are saved so the route can be undone at the end.
            Transform camT = gm.Cam.transform;
            Vector3 start = gm.Pilot.transform.position;
            Quaternion startRot = gm.Pilot.transform.rotation;
            float yaw0 = gm.Cam.yaw, pitch0 = gm.Cam.pitch;
            // In each entry, x and y are the move input and z is the duration in real seconds.
            // Example: (0, -1, 1.2) walks backward for 1.2 s; the last entry stands still for 2 s.
            Vector3[] moves = {
                new Vector3(1f, 0f, 1.5f),     // derecha 1,5 s
                new Vector3(-1f, 0f, 1.5f),    // izquierda 1,5 s
                new Vector3(0f, -1f, 1.2f),    // atrás 1,2 s
                new Vector3(1f, 0f, 0.5f),     // derecha 0,5 s
                new Vector3(0f, 0f, 2f),       // quieto 2 s
            };
            int frames = 0, inside = 0, drawn = 0;
            string what = null, drawWhat = null;
            Log("ruta del inicio: piloto en " + start.ToString("F1") + " · terminal en " + gm.World.terminalPos.ToString("F1") +
              " · cámara giro " + yaw0.ToString("F0") + "°");
            foreach (Vector3 mv in moves)
            {
                BotInput.Move = new Vector2(mv.x, mv.y);
                float t0 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - t0 < mv.z)
                {
                    yield return null;
                    frames++;
                    Collider h;
                    // Every frame checks both solid colliders and drawn boxes around the camera.
                    string w = CamInside(out h);
                    string dw = CamInsideDrawing();
                    if (dw != null) { drawn++; if (drawWhat == null) drawWhat = dw; }
                    if (w != null)
                    {
                        inside++;
                        // Only the first frame inside something gets the detailed log and the
                        // screenshot; later frames just add to the count.
                        if (what == null)
                        {
                            what = w;
                            Vector3 cap = gm.Pilot.transform.position + Vector3.up * gm.Cam.height;
                            Log("   primer cuadro dentro: piloto " + gm.Pilot.transform.position.ToString("F2") +
                              " · cámara " + camT.position.ToString("F2") +
                              " (a " + Vector3.Distance(camT.position, cap).ToString("F2") + " m del pivote, giro " +
                              camT.eulerAngles.x.ToString("F0") + "°) · caja " + h.bounds.min.ToString("F2") +
                              "–" + h.bounds.max.ToString("F2") + " · pivote dentro: " +
                              (h.bounds.Contains(cap) ? "SÍ" : "no"));
                            yield return Capture("01b_camara_dentro");
                        }
                    }
                }
            }
            BotInput.Move = Vector2.zero;
            Log("ruta del inicio: terminó en " + gm.Pilot.transform.position.ToString("F1") +
              " · cámara dentro del dibujo de algo: " + drawn + " de " + frames + " cuadros" +
              (drawWhat != null ? " («" + drawWhat + "»)" : ""));
            yield return Capture("01c_ruta_inicio");
            Check(frames > 0 && inside == 0,
                  "desde el inicio (derecha 1.5 s, izquierda 1.5 s, atrás 1.2 s, derecha 0.5 s) la cámara nunca queda dentro de algo (" +
                  inside + " de " + frames + " cuadros" + (what != null ? ": «" + what + "»" : "") + ")");
            Check(drawn == 0, "y tampoco dentro del dibujo de algo (pantalla gris) (" + drawn + " de " + frames +
                  " cuadros" + (drawWhat != null ? ": «" + drawWhat + "»" : "") + ")");
            // Puts the pilot and camera back so the hangar step starts from the original place.
            gm.Pilot.Teleport(start, startRot);
            gm.Cam.yaw = yaw0;
            gm.Cam.pitch = pitch0;
            yield return Run(0.5f);
        }

        /// <summary>Camina de lado y de espaldas alrededor de la terminal por sus 4 costados: la
        /// cámara nunca debe quedar dentro de nada.</summary>
        IEnumerator TerminalCamera()
        {
            // One dismount attempt; if the pilot is still riding or missing, the test fails.
            if (gm.Piloting) { yield return Press(GKey.Mount); yield return Run(1f); }
            if (gm.Piloting || gm.Pilot == null) { Check(false, "cámara y terminal: no pude bajarme"); yield break; }
            Transform camT = gm.Cam.transform;
            Vector3 tp = gm.World.terminalPos;
            int frames = 0, inside = 0;
            string what = null, whenWhat = null;
            // Twelve runs over the 4 sides. Runs 0–7 start 5 m in front, offset 1.4 m left (0–3)
            // or right (4–7), and walk forward past the terminal. Runs 8–11 start 4 m beyond it,
            // facing away, and walk backward toward it.
            for (int run = 0; run < 12; run++)
            {
                int k = run % 4;
                bool back = run >= 8;
                int side = run < 4 ? -1 : 1;
                Vector3 fwd = Quaternion.Euler(0f, k * 90f, 0f) * Vector3.forward;
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                Vector3 spot = back ? tp + fwd * 4f : tp - fwd * 5f + right * side * 1.4f;
                spot.y = gm.GroundHeight(spot) + 0.3f;
                // A blocked start slides toward the terminal in 0.5 m steps, down to 2 m.
                for (float off = back ? 4f : 5f; off >= 2f && SpotBlocked(spot); off -= 0.5f)
                { spot = back ? tp + fwd * off : tp - fwd * off + right * side * 1.4f; spot.y = gm.GroundHeight(spot) + 0.3f; }
                gm.Pilot.Teleport(spot, Quaternion.LookRotation(fwd));
                gm.Cam.yaw = k * 90f;
                gm.Cam.pitch = 12f;
                yield return Run(0.4f);
                BotInput.Move = new Vector2(0f, back ? -1f : 1f);
                float t0 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - t0 < 2.5f)
                {
                    yield return null;
                    frames++;
                    // Counts at most one hit per frame: the first solid collider that is not pilot
                    // or beast, then break.
                    foreach (Collider h in Physics.OverlapSphere(camT.position, 0.15f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    {
                        if (h.transform.IsChildOf(gm.Pilot.transform)) continue;
                        if (gm.Deployed != null && h.transform.IsChildOf(gm.Deployed.transform)) continue;
                        inside++;
                        what = h.name + (h.transform.parent != null ? " (de " + h.transform.parent.name + ")" : "");
                        whenWhat = (back ? "de espaldas" : "de lado") + " por el lado " + k;
                        // Only the first hit logs pivot, camera and box details and takes a
                        // capture.
                        if (inside == 1)
                        {
                            Vector3 cap = gm.Pilot.transform.position + Vector3.up * gm.Cam.height;
                            Log("   primer cuadro dentro: piloto " + gm.Pilot.transform.position.ToString("F2") +
                              " · pivote " + cap.ToString("F2") + " · cámara " + camT.position.ToString("F2") +
                              " (a " + Vector3.Distance(camT.position, cap).ToString("F2") + " m del pivote, giro " +
                              camT.eulerAngles.x.ToString("F0") + "°) · caja " + h.GetType().Name + " " + h.bounds.min.ToString("F2") +
                              "–" + h.bounds.max.ToString("F2") + " · pivote dentro de la caja: " +
                              (h.bounds.Contains(cap) ? "SÍ" : "no") + " · piloto dentro: " +
                              (h.bounds.Contains(gm.Pilot.transform.position + Vector3.up) ? "SÍ" : "no"));
                            yield return Capture("15b_camara_dentro");
                        }
                        break;
                    }
                }
                BotInput.Move = Vector2.zero;
            }
            yield return Capture("15_camara_terminal");
            Check(frames > 0 && inside == 0, "a pie junto a la terminal (de lado y de espaldas, 4 costados) la cámara nunca queda dentro de algo (" + inside + " de " + frames + " cuadros" + (what != null ? ": «" + what + "», " + whenWhat : "") + ")");
        }

        /// <summary>Sube junto a Vega y sigue la flecha hasta la bestia de nivel 1 de la misión,
        /// contando atorones, zonas de caza, jefes cercanos y la flecha encima de las cajas.
        /// Luego vigila los golpes junto a la presa y en la nieve.</summary>
        IEnumerator FollowArrow()
        {
            // Needs a deployed beast. The pilot dismounts if riding so the beast can be moved next
            // to CommanderPos and mounted there.
            BeastController mine = gm.Deployed;
            if (mine == null) { Check(false, "seguir la flecha: no hay bestia desplegada"); yield break; }
            if (gm.Piloting) { yield return Press(GKey.Mount); yield return Run(1f); }
            // sube donde está Vega
            Vector3 vegaSpot = gm.Missions.CommanderPos + new Vector3(4f, 0f, 4f);
            vegaSpot.y = gm.GroundHeight(vegaSpot) + 0.5f;
            mine.TeleportTo(vegaSpot, Quaternion.identity);
            Vector3 at = vegaSpot + new Vector3(mine.Radius + 2f, 0f, 0f);
            at.y = gm.GroundHeight(at) + 0.3f;
            gm.Pilot.Teleport(at, Quaternion.LookRotation(Vector3.left));
            yield return Run(1f);
            yield return Press(GKey.Mount);
            yield return Run(1.5f);
            if (!gm.Piloting) { Check(false, "seguir la flecha: no se pudo subir junto a Vega"); yield break; }
            mine.Heal(1f);

            Vector3 wp; string wpL;
            gm.Missions.TryGetWaypoint(out wp, out wpL);
            // The first arrow from there must name a town gate and still end with the level tag.
            Check(wpL != null && (MecaBestias.L.En ? wpL.Contains(" gate") : wpL.StartsWith("Puerta")) && wpL.EndsWith(EsEn("Nv 1", "Lv 1")),
                  "desde Vega la flecha lleva primero a una puerta del pueblo («" + wpL + "»)");

            string lastL = null, arrowWhat = null;
            bool reached = false, inZone = false;
            int stuck = 0, zAggro = 0, arrowOver = 0;
            HashSet<string> gatesSeen = new HashSet<string>();
            Vector3 lastP = gm.PlayerPosition;
            float lastMove = Time.realtimeSinceStartup;
            float w0 = Time.realtimeSinceStartup, hp0 = mine.data.hpFraction;
            int steps = 0, dangerBefore = 0;
            // The "very dangerous" toasts already seen are counted, so only new ones count against
            // this walk.
            foreach (string s in seenToasts) if (s.Contains(EsEn("muy peligroso", "very dangerous"))) dangerBefore++;
            // el jefe más cercano que se cruzó en el camino, con quién era y a cuánto
            float minBoss = 9999f; string bossWhat = null;

            // 2x speed for up to 70 real seconds. The loop ends early if the pilot dismounts, the
            // waypoint disappears, or the target is reached.
            Time.timeScale = 2f;
            while (Time.realtimeSinceStartup - w0 < 70f)
            {
                if (!gm.Piloting || gm.Deployed == null) break;
                if (!gm.Missions.TryGetWaypoint(out wp, out wpL)) break;
                Vector3 me = gm.PlayerPosition;
                // Tracks the closest living boss along the whole walk; it must stay beyond 50 m.
                foreach (BeastController b in gm.Spawner.All())
                    if (b != null && b.IsAlive && b.IsBoss)
                    {
                        float dq = Flat(me, b.transform.position);
                        if (dq < minBoss) { minBoss = dq; bossWhat = b.species.name + " Nv " + b.data.level + " en (" + b.transform.position.x.ToString("F0") + ", " + b.transform.position.z.ToString("F0") + ")"; }
                    }
                // On each new label the step is counted and logged. Gate names are matched in
                // either language ("uerta" catches both capital and lower-case "Puerta").
                if (wpL != lastL)
                {
                    lastL = wpL; steps++;
                    foreach (string p in new[] { "norte", "este", "sur", "oeste" })
                        if (wpL.Contains(EsEn("uerta " + p, GateEn(p) + " gate"))) gatesSeen.Add(p);
                    Log("   flecha: «" + wpL + "» a " + Flat(me, wp).ToString("F0") +
                      " m (estoy a " + Flat(me, gm.World.townCenter).ToString("F0") + " m del centro)");
                }
                // llega a la bestia de nivel 1 de la misión
                BeastController goal = gm.Missions.NoviceTargetBeast;
                // Reached when the mission target is within 40 m and the label has no "·". The "·"
                // check keeps the walk going while the arrow still shows a gate label.
                if (goal != null && !wpL.Contains("·") && Flat(me, goal.transform.position) < 40f)
                { reached = true; break; }
                Vector3 fwd = wp - me; fwd.y = 0f;
                // The camera yaw is turned toward the waypoint each frame while Move pushes
                // forward, so the beast follows the arrow.
                if (fwd.sqrMagnitude > 0.01f) gm.Cam.yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
                BotInput.Move = new Vector2(0f, 1f);
                if (HuntZones.ZoneAt(me) != null && !inZone)
                {
                    inZone = true;
                    Log("   ¡entré a la zona " + HuntZones.ZoneAt(me).name + "!");
                }
                zAggro = Mathf.Max(zAggro, WildBeastAI.ZoneAggroCount());
                if (GameHUD.GoalFrame >= Time.frameCount - 1 && GameHUD.GoalOverPanel)
                { arrowOver++; arrowWhat = GameHUD.GoalOverWhat; }
                // Moving more than 2 m resets the timer. 2 real seconds without that counts one
                // stuck event and restarts the timer.
                if (Flat(me, lastP) > 2f)
                { lastP = me; lastMove = Time.realtimeSinceStartup; }
                else if (Time.realtimeSinceStartup - lastMove > 2f)
                {
                    stuck++;
                    lastMove = Time.realtimeSinceStartup;
                    Log("   atorado (2 s sin avanzar) en (" + me.x.ToString("F0") + ", " + me.z.ToString("F0") + ")");
                }
                yield return null;
            }
            BotInput.Move = Vector2.zero;
            Time.timeScale = 1f;
            BeastController tgt = gm.Missions.NoviceTargetBeast;
            Log("siguiendo la flecha: " + (Time.realtimeSinceStartup - w0).ToString("F0") + " s (a doble velocidad) · " +
              steps + " letreros distintos · vida " + Mathf.RoundToInt(hp0 * 100f) + "% → " +
              Mathf.RoundToInt((gm.Deployed != null ? gm.Deployed.data.hpFraction : 0f) * 100f) + "%");
            yield return Capture("10b_flecha");
            Check(reached, "siguiendo la flecha se llega a la bestia de nivel 1" +
                  (tgt != null ? " (" + tgt.species.name + " Nv " + tgt.data.level + ")" : ""));
            Check(stuck == 0, "siguiendo la flecha no se atora con muros (" + stuck + " veces)");
            Check(!inZone, "siguiendo la flecha no se entra a ninguna zona de caza");
            Check(zAggro == 0, "en el camino ninguna bestia de zona de caza ataca (" + zAggro + ")");
            Check(gatesSeen.Count <= 1, "la flecha no cambia de puerta a medio camino (puertas: " + string.Join(", ", gatesSeen) + ")");
            int dangerNow = 0;
            foreach (string s in seenToasts) if (s.Contains(EsEn("muy peligroso", "very dangerous"))) dangerNow++;
            Check(dangerNow == dangerBefore, "siguiendo la flecha no sale «jefe… muy peligroso» (" + (dangerNow - dangerBefore) + ")");
            Check(minBoss > 50f, "siguiendo la flecha ningún jefe queda a menos de 50 m (el más cercano a " + minBoss.ToString("F0") + " m" + (bossWhat != null ? ": " + bossWhat : "") + ")");
            if (HuntZones.Instance != null)
                foreach (HuntZones.Zone z in HuntZones.Instance.Zones)
                    if (Flat(z.center, gm.World.townCenter) < 320f)
                        Log("   zona «" + z.name + "» Nv " + z.min + "-" + z.max + " en (" + z.center.x.ToString("F0") +
                          ", " + z.center.z.ToString("F0") + ") · a " + Flat(z.center, gm.World.townCenter + Vector3.right * 97f).ToString("F0") +
                          " m de la salida este" + (z.alpha != null && z.alpha.IsAlive ? " · jefe " + z.alpha.species.name +
                          " Nv " + z.alpha.data.level + " a " + Flat(z.alpha.transform.position, z.center).ToString("F0") + " m del centro" : ""));
            Check(arrowOver == 0, "en el camino la flecha nunca se encima con las cajas (" + arrowOver + " cuadros" +
                  (arrowWhat != null ? ": " + arrowWhat : "") + ")");

            if (gm.Deployed != null) gm.Deployed.Heal(1f);
            // Hits are watched next to the target only if it was reached and is still alive.
            if (reached && tgt != null && tgt.IsAlive)
                yield return HitWatch("junto a la bestia de nivel 1", tgt, 20f);

            // y en la nieve, lejos de la presa
            Vector3 snow;
            // A second watch in Tundra snow, away from the target. If no snow is found within the
            // search range, this is only logged.
            if (SnowSpot(out snow))
            {
                yield return TeleportMounted(snow);
                yield return HitWatch("en la nieve de la Tundra (" + snow.x.ToString("F0") + ", " + snow.z.ToString("F0") +
                                      ", a " + Flat(snow, gm.World.townCenter).ToString("F0") + " m del pueblo)", null, 0f);
            }
            else Log("no encontré nieve de la Tundra a menos de " + 450 + " m del pueblo");
        }

        /// <summary>Golpes a la bestia del jugador mientras se vigilan: de quién y cuánto, y si se
        /// veía quien pegó.</summary>
        void OnPlayerHurt(BeastController me, float amount, object src, Vector3 point, bool dot)
        {
            // Ignored unless a watched window is open and the victim is the current deployed
            // beast.
            if (!logHits || me != gm.Deployed) return;
            hits++; hitSum += amount;
            string who;
            string mean = "";
            // A beast source is described by species, level, team and flags, plus its distance and
            // whether it could be seen. A null source is labelled as a world effect. Any other
            // source uses its type name and component name.
            BeastController b = src as BeastController;
            if (b != null)
            {
                WildBeastAI ai = b.GetComponent<WildBeastAI>();
                who = (b.species != null ? b.species.name : b.name) + " Nv " + b.data.level + " [" +
                      b.team + (b.IsBoss ? ", jefe" : "") + ((ai != null && ai.zoneMob) ? ", de zona" : "") +
                      (b.Hidden ? ", ESCONDIDA" : "") + (b.IsAlive ? "" : ", ya muerta") + "]";
                mean = " · a " + Vector3.Distance(b.transform.position, me.transform.position).ToString("F0") +
                       " m · " + Seen(b);
            }
            else if (src == null) who = "SIN FUENTE (lava, rayo, clima u otra cosa del mundo)";
            else
            {
                Component c = src as Component;
                who = src.GetType().Name + (c != null ? " «" + c.name + "»" : "");
                if (c != null) mean = " · a " + Vector3.Distance(c.transform.position, me.transform.position).ToString("F0") + " m";
            }
            // Damage-over-time hits are kept under a separate key with a prefix.
            string key = (dot ? "(por estado) " : "") + who;
            float prev;
            // TryGetValue leaves prev at 0 for a new key, so the first hit simply stores its
            // amount.
            hitBy.TryGetValue(key, out prev);
            hitBy[key] = prev + amount;
            Log("   golpe: -" + amount.ToString("F1") + (dot ? " (por estado: " + me.StatusText() + ")" : "") +
              " de " + who + mean + " · vida " + Mathf.RoundToInt(me.data.hpFraction * me.stats.maxHp) + "/" +
              Mathf.RoundToInt(me.stats.maxHp) + " · en (" + me.transform.position.x.ToString("F0") + ", " +
              me.transform.position.z.ToString("F0") + ") " + WorldGenerator.BiomeAt(me.transform.position, out float al));
        }

        /// <summary>¿Se ve la bestia desde la cámara? Detrás, fuera de la pantalla, escondida o
        /// tapada por el primer objeto entre la cámara y su pecho.</summary>
        string Seen(BeastController b)
        {
            // Checks in order: behind the camera, off screen, Hidden, then a ray to the chest. The
            // first collider hit decides; hits on the player's deployed beast are skipped.
            Camera c = gm.Cam != null ? gm.Cam.GetComponent<Camera>() : null;
            if (c == null) return "¿cámara?";
            Vector3 chest = b.transform.position + Vector3.up * b.Height * 0.5f;
            Vector3 v = c.WorldToViewportPoint(chest);
            if (v.z <= 0f) return "NO se ve (detrás de la cámara)";
            if (v.x < 0f || v.x > 1f || v.y < 0f || v.y > 1f) return "NO se ve (fuera de la pantalla)";
            if (b.Hidden) return "NO se ve (escondida)";
            Vector3 from = c.transform.position;
            RaycastHit[] hits = Physics.RaycastAll(from, (chest - from).normalized,
                Vector3.Distance(from, chest), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (RaycastHit h in hits)
            {
                if (h.collider.transform.IsChildOf(b.transform)) return "se ve en pantalla";
                if (gm.Deployed != null && h.collider.transform.IsChildOf(gm.Deployed.transform)) continue;
                return "en pantalla pero TAPADA por «" + h.collider.name + "»";
            }
            return "se ve en pantalla";
        }

        /// <summary>
        /// Picks the English text when L.En is set, else the Spanish one.
        /// </summary>
        static string EsEn(string es, string en) { return MecaBestias.L.En ? en : es; }

        /// <summary>
        /// Any value not listed falls through to "west".
        /// </summary>
        static string GateEn(string g)
        {
            switch (g)
            {
                case "norte": return "north";
                case "este": return "east";
                case "sur": return "south";
                default: return "west";
            }
        }

        /// <summary>Se acerca a «near» (si la hay) y se queda 20 s quieto sin disparar: cuenta los
        /// golpes, si quien pega queda marcado, si la flecha lleva a «Te ataca» y, cuando el que pega
        /// está detrás, si la flecha sale abajo con «detrás de ti».</summary>
        IEnumerator HitWatch(string where, BeastController near, float dist)
        {
            // Needs the beast deployed and mounted. With a target, it drives toward it for up to
            // 10 real seconds until within dist.
            BeastController mine = gm.Deployed;
            if (mine == null || !gm.Piloting) { Log("vigilar golpes " + where + ": no estoy montado"); yield break; }
            mine.Heal(1f);
            if (near != null)
            {
                float w1 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - w1 < 10f && near != null && near.IsAlive &&
                       Flat(gm.PlayerPosition, near.transform.position) > dist)
                {
                    Vector3 to2 = near.transform.position - gm.PlayerPosition; to2.y = 0f;
                    gm.Cam.yaw = Mathf.Atan2(to2.x, to2.z) * Mathf.Rad2Deg;
                    BotInput.Move = new Vector2(0f, 1f);
                    yield return null;
                }
                BotInput.Move = Vector2.zero;
            }
            // Starts a 20-second watched window standing still without firing.
            hits = 0; hitSum = 0f; hitBy.Clear(); logHits = true;
            Log("vigilando golpes " + where + " (20 s quieto, sin disparar)…");
            float t0 = Time.realtimeSinceStartup;
            int heals = 0, atkF = 0, shownF = 0, labelF = 0, overF = 0, behindF = 0, behindOk = 0;
            string behindBad = null;
            // si baja de la mitad se cura para seguir mirando; pasados 10 s junto a la presa la cámara
            // mira hacia el lado contrario del que le pega, para probar el caso «atacante detrás»
            while (Time.realtimeSinceStartup - t0 < 20f && gm.Deployed == mine && mine != null && mine.IsAlive)
            {
                // Healing at half health keeps the beast alive without spending the novice shield.
                if (mine.data.hpFraction < 0.5f) { mine.Heal(1f); heals++; Log("   (curada al 100 % para seguir mirando y no gastar el escudo)"); }
                // After 10 s, when there is a target, the camera turns 180° away from the current
                // attacker to test the attacker-behind case.
                if (near != null && Time.realtimeSinceStartup - t0 > 10f && GameHUD.HurtActive)
                {
                    Vector3 to = GameHUD.HurtBy.transform.position - gm.PlayerPosition;
                    gm.Cam.yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg + 180f;   // mirando para atrás
                }
                yield return null;
                // Frames more than 0.1 s after the latest hit. An attacker more than 130° off the
                // camera's forward counts as behind.
                if (GameHUD.HurtActive && Time.time - GameHUD.HurtT > 0.10f)
                {
                    // ¿el atacante está detrás?
                    Vector3 fwd = gm.Cam.transform.forward; fwd.y = 0f;
                    Vector3 toA = GameHUD.HurtBy.transform.position - gm.Cam.transform.position; toA.y = 0f;
                    if (Mathf.Abs(Vector3.SignedAngle(fwd, toA, Vector3.up)) > 130f)
                    {
                        behindF++;
                        int fr = Time.frameCount - 1;
                        // The behind case passes if, on the previous frame, either the goal arrow
                        // or the hurt arrow was drawn marked as behind. Its centre y must also be
                        // past 0.6 of UIKit.H.
                        bool toWho = GameHUD.GoalFrame >= fr && GameHUD.GoalAttackerFrame >= fr &&
                                     GameHUD.GoalBehind && GameHUD.GoalArrowCenter.y > UIKit.H * 0.6f;
                        bool hurtArrow = GameHUD.HurtArrowFrame >= fr && GameHUD.HurtBehind &&
                                         GameHUD.HurtArrowCenter.y > UIKit.H * 0.6f;
                        if (toWho || hurtArrow) { behindOk++;
                            // The screenshot is taken on the 20th frame that passes the behind
                            // check.
                            if (behindOk == 20) yield return Capture("10f_ataca_detras"); }
                        else if (behindBad == null) behindBad = "flecha en " + GameHUD.GoalArrowCenter.ToString("F0") + " (detrás: " + GameHUD.GoalBehind + ")";
                    }
                }
                // For every attacked frame: was the attacker marked, did the red hurt arrow
                // overlap a panel, and did the waypoint label start with the "Attacking you" text.
                if (GameHUD.HurtActive && Time.time - GameHUD.HurtT > 0.10f)
                {
                    atkF++;
                    int fr = Time.frameCount - 1;
                    if (GameHUD.HurtTagFrame >= fr || GameHUD.HurtArrowFrame >= fr || GameHUD.GoalAttackerFrame >= fr) shownF++;
                    if (GameHUD.HurtArrowFrame >= fr && GameHUD.HurtArrowOverPanel) overF++;
                    // mientras le pegan, la flecha lleva al que le pega
                    if (gm.Missions.TryGetWaypoint(out Vector3 hw, out string hl) && hl != null && hl.StartsWith(EsEn("Te ataca", "Attacking you"))) labelF++;
                }
            }
            logHits = false;
            // The checks run only if something actually hit the beast; a quiet window just logs
            // zero.
            if (hits > 0)
            {
                Check(atkF > 0 && shownF == atkF,
                      "aviso de golpe: quien le pega queda marcado («¡TE ATACA!» o la flecha hacia ella) " + where +
                      " (" + shownF + " de " + atkF + " cuadros)");
                Check(atkF > 0 && labelF == atkF,
                      "jugador nuevo: mientras le pegan, la flecha lleva a «Te ataca: …» " + where + " (" + labelF + " de " + atkF + " cuadros)");
                Check(overF == 0, "la flecha roja del golpe no queda encima de las cajas (" + overF + " cuadros)");
                // The attacker-behind check applies only to the watch next to the target, where
                // the camera was turned away.
                if (near != null) Check(behindF > 0 && behindOk == behindF,
                      "si quien le pega está detrás, la flecha sale abajo apuntando hacia abajo con «detrás de ti» (" + behindOk + " de " + behindF + " cuadros" + (behindBad != null ? "; " + behindBad : "") + ")");
            }
            yield return Capture("10d_golpes_" + (near != null ? "presa" : "nieve"));
            string by = "";
            foreach (var kv in hitBy) by += "\n        " + kv.Key + ": " + kv.Value.ToString("F0");
            Log("golpes " + where + ": " + hits + " (" + hitSum.ToString("F0") + " de daño, curada " + heals + " veces)" + (by.Length > 0 ? " · por fuente:" + by : ""));
            // Full heal at the end so the next step starts from full health.
            mine.Heal(1f);
        }
    }
}
