/*
 * Sends anonymous gameplay events as small JSON bodies over HTTP POST, each tagged with a per-run
 * session id and a per-installation visitor id kept in PlayerPrefs. Tick is the driver: on its
 * first call it reports the opening and the language, and once a profile is loaded it adds up
 * focused play time, sends game_30s once, and checks the milestones about once a second. Milestone
 * stores a flag per name, so each one is reported at most once per installation. Off turns every
 * measurement off in the editor and in the video and test modes.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace MecaBestias
{
    // Analítica anónima del juego.
    // Sesiones, hitos (cadencia por minuto jugado) y "jugó 30s".
    // Solo número aleatorio por instalación — sin datos personales. Se envía
    // con UnityWebRequest (no System.Net.Http).
    public static class Analytics
    {
        const string Api = "https://stats.example/api/ev";
        static readonly int[] MinuteMarks = { 5, 15, 30, 60 };
        static readonly int[] LevelMarks = { 5, 10, 20 };
        /// <summary>
        /// Per-run flags: started guards GameStarted, openedSent guards the first-Tick reports, and
        /// sent30 stops realPlay from growing once game_30s is sent.
        /// </summary>
        static bool started, openedSent, sent30;
        /// <summary>
        /// playSeconds is focused unscaled time used for the minute milestones. tick is the
        /// countdown between milestone checks.
        /// </summary>
        static float playSeconds, tick;
        static float realPlay;  // solo foco y tiempo real, para game_30s
        static string sid;

        /// <summary>
        /// Runs before any scene loads, so every run starts from zero even if static values
        /// survived from the previous play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            started = openedSent = sent30 = false;
            playSeconds = tick = realPlay = 0f;
            sid = null;
        }

        // No medir aquí — pasa en el editor y en los vídeos de tráiler/guía.
        static bool Off => Application.isEditor || VideoTour.Requested
            || PartidaNuevaTest.Requested || SingleInstance.TestMode;

        public static void Send(string ev, string path)
        {
            if (Off) return;
            try
            {
                // Created on first use and kept in a static, so every event in one run shares the
                // same session id.
                if (sid == null) sid = Rid();          // por sesión
                string vid = PlayerPrefs.GetString("mb_vid", "");
                // A missing key returns the default, which triggers creating the visitor id and
                // saving it, so later runs reuse it.
                if (vid == "") { vid = Rid(); PlayerPrefs.SetString("mb_vid", vid); PlayerPrefs.Save(); }
                // Backslashes are turned into forward slashes so Windows paths match the folder
                // test; matching runs are marked with test:true.
                bool test = Application.dataPath.Replace('\\', '/').Contains("/MecaBestias/Build/");
                // The path field is left out when path is null or empty.
                string body = "{\"ev\":\"" + ev + "\",\"game\":\"mecabestias\",\"dev\":\"desktop\","
                    + "\"src\":\"pagina\",\"sid\":\"" + sid + "\",\"vid\":\"" + vid + "\""
                    + (string.IsNullOrEmpty(path) ? "" : ",\"path\":\"" + path + "\"")
                    + (test ? ",\"test\":true" : "") + "}";
                var req = new UnityWebRequest(Api, "POST");
                req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "text/plain");
                req.SetRequestHeader("User-Agent", "MecaBestias-Windows/" + Application.version);
                req.timeout = 10;
                // Nothing reads the response. The request is disposed when it completes.
                req.SendWebRequest().completed += _ => req.Dispose();
            }
            catch (System.Exception e) { Debug.LogWarning("[Analytics] " + e.Message); }
        }

        /// <summary>
        /// Returns 16 characters drawn from 36 lowercase letters and digits. The generator is
        /// seeded from a fresh Guid's hash rather than the clock.
        /// </summary>
        static string Rid()
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            System.Random rnd = new System.Random(System.Guid.NewGuid().GetHashCode());
            char[] b = new char[16];
            for (int i = 0; i < b.Length; i++) b[i] = chars[rnd.Next(chars.Length)];
            return new string(b);
        }

        public static void Milestone(string name)
        {
            if (Off) return;
            string key = "mb_ms_" + name;
            if (PlayerPrefs.GetInt(key, 0) == 1) return;
            // The flag is saved before sending, so a failed send is never retried.
            PlayerPrefs.SetInt(key, 1);
            PlayerPrefs.Save();
            Send("game_milestone", name);
        }

        public static void GameStarted()
        {
            // Sends at most once per run, whatever the number of calls.
            if (started) return;
            started = true;
            Send("game_started", Content.IsDemo ? "demo" : "completa");
        }

        // Pulso de vigilancia (≈1/s): sesiones y cadencia por minuto de juego.
        public static void Tick(GameManager gm)
        {
            if (Off) return;
            // Runs on the first Tick even in the title screen, before the profile check below.
            if (!openedSent)
            {
                openedSent = true;
                if (!Content.OnStudioSite)
                    Send("game_opened", Application.platform == RuntimePlatform.WebGLPlayer ? "/itch" : "/windows");
                // En qué idioma se juega — para decidir qué traducción primero.
                Milestone("idioma_" + L.Code);
            }
            // Nothing below runs in the title screen or without a profile, so play time only
            // counts in game.
            if (gm == null || gm.InTitle || gm.Profile == null) return;
            // Counts focused time even while the game is paused, unlike realPlay.
            if (Application.isFocused) playSeconds += Time.unscaledDeltaTime;
            if (!sent30 && Application.isFocused && Time.timeScale > 0f && !OptionsUI.IsOpen)
            {
                // Each frame adds at most 0.25 s, so a 2 s hitch counts as 0.25 s. Paused time,
                // options time and unfocused time are not counted.
                realPlay += Mathf.Min(Time.unscaledDeltaTime, 0.25f);  // techo por arranques puntuales
                if (realPlay >= 30f) { sent30 = true; Send("game_30s", Content.IsDemo ? "demo" : "completa"); }
            }
            // tick starts at 0, so the first in-game call checks the milestones at once, and after
            // that once per second of unscaled time.
            tick -= Time.unscaledDeltaTime;
            if (tick > 0f) return;
            tick = 1f;
            PlayerProfile p = gm.Profile;
            foreach (int m in MinuteMarks)
                if (playSeconds >= m * 60f) Milestone("min_" + m);
            if (p.beasts.Count > 0) Milestone("primera_bestia");
            if (p.tamedCount > 0) Milestone("primera_doma");
            if (p.storyStep >= 1) Milestone("primera_mision");
            if (p.storyStep >= 5) Milestone("mision_5");
            int best = 0;
            // best is the highest beast level, or 0 with no beasts. With best 12, nivel_5 and
            // nivel_10 fire.
            foreach (BeastData d in p.beasts) if (d.level > best) best = d.level;
            foreach (int l in LevelMarks) if (best >= l) Milestone("nivel_" + l);
        }
    }
}
