/*
 * Spawns itself once after the first scene loads as a persistent object, then measures the average
 * frame rate over five-second windows of unscaled time. During real gameplay, with automatic
 * quality on and outside the editor and any grace period, two low windows in a row lower quality
 * by one step through the active URP asset's render scale and shadow distance, then notify the
 * player and log the change. Awake reads the asset's original values and OnDestroy writes them
 * back, while OnGUI draws a small corner readout when enabled.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MecaBestias
{
    public class Perf : MonoBehaviour
    {
        /// <summary>
        /// Starts at 60 so readers see a sane value before the first window closes.
        /// </summary>
        public static float Fps { get; private set; } = 60;
        public static int Step { get; private set; }
        /// <summary>
        /// Indexed by Step, and index 4 is the lowest level Update will step down to.
        /// </summary>
        public static readonly string[] StepNames = { "normal", "resolución 85%", "resolución 70%", "sin sombras", "resolución 60%" };

        /// <summary>
        /// Window is in seconds, and LowFps is compared against the window average, not against
        /// single frames.
        /// </summary>
        const float Window = 5f, LowFps = 28f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Keeps a single instance alive across scene loads.
            if (instance != null) return;
            var go = new GameObject("Rendimiento");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Perf>();
        }
        static Perf instance;

        float acc, frames, minThisWindow = 999f, lowWindows, graceUntil;
        UniversalRenderPipelineAsset urp;
        float origScale = 1f, origShadow = 40f;

        void Awake()
        {
            urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // Without a URP asset the defaults stay, and Apply only records the step.
            if (urp != null) { origScale = urp.renderScale; origShadow = urp.shadowDistance; }
            graceUntil = Time.realtimeSinceStartup + 20f;   // arranque y carga de escena no cuentan
        }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            if (dt <= 0f) return;
            acc += dt; frames += 1f;
            minThisWindow = Mathf.Min(minThisWindow, 1f / dt);
            if (acc < Window) return;
            // For example, 140 frames over 5.02 s gives Fps ≈ 27.9, which counts as a low window.
            Fps = frames / acc;
            acc = 0f; frames = 0f; minThisWindow = 999f;

            var gm = GameManager.Instance;
            // Any window outside gameplay, or with the feature off, clears the streak, so both low
            // windows must fall back to back inside gameplay.
            bool gameplay = gm != null && gm.Profile != null && !gm.HangarOpen && Time.timeScale > 0f;
            if (!Settings.AutoQuality || VideoTour.On || !gameplay || Time.realtimeSinceStartup < graceUntil || Application.isEditor)
            { lowWindows = 0f; return; }

            // Dos ventanas seguidas bajo el umbral (medimos el promedio,
            // que ya suaviza los golpes puntuales como un guardado a disco).
            lowWindows = Fps < LowFps ? lowWindows + 1f : 0f;
            if (lowWindows >= 2f && Step < StepNames.Length - 1)
            {
                lowWindows = 0f;
                Apply(Step + 1);
                // A fresh 10-second grace period lets the new settings take effect before the next
                // measurement.
                graceUntil = Time.realtimeSinceStartup + 10f;
                gm.Toast(L.T("El juego iba lento (") + Mathf.RoundToInt(Fps) + L.T(" FPS): bajé la calidad a ") + StepNames[Step] + L.T(". Puedes apagar esto en Opciones."), 6f);
                Debug.Log("[Rendimiento] " + Mathf.RoundToInt(Fps) + " FPS → paso " + Step + " (" + StepNames[Step] + ")");
            }
        }

        void Apply(int step)
        {
            Step = step;
            if (urp == null) return;
            // Step 2 gives 0.7, step 3 keeps 0.7 and drops shadows, and step 4 gives 0.6.
            // Mathf.Min means a device already below these scales, say at 0.5, keeps 0.5.
            float s = step >= 4 ? 0.6f : step >= 2 ? 0.7f : step >= 1 ? 0.85f : origScale;
            urp.renderScale = Mathf.Min(origScale, s);
            urp.shadowDistance = step >= 3 ? 0f : origShadow;
        }

        void OnDestroy()
        {
            // Update never steps down in the editor, so there is nothing to undo there.
            if (urp != null && !Application.isEditor)
            { urp.renderScale = origScale; urp.shadowDistance = origShadow; }
        }

        // ---- FPS discreto ----
        GUIStyle fpsStyle; int fpsShown = -1, stepShown = -1; string fpsText;
        void OnGUI()
        {
            // Turning off GUILayout skips the layout pass, since only fixed Rects are drawn.
            if (useGUILayout) useGUILayout = false;
            if (!Settings.ShowFps) return;
            if (fpsStyle == null) fpsStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, richText = true };
            int f = Mathf.RoundToInt(Fps);
            // The string is rebuilt only when the rounded FPS or the step changes, so most frames
            // reuse it.
            if (fpsText == null || f != fpsShown || Step != stepShown)
            {
                fpsShown = f; stepShown = Step;
                // Green at 50 and above, amber from LowFps, red below it.
                Color c = Fps >= 50 ? new Color(0.5f, 1f, 0.5f) : Fps >= LowFps ? new Color(1f, 0.85f, 0.3f) : new Color(1f, 0.4f, 0.35f);
                fpsText = "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + f + " FPS</color>" + (Step > 0 ? "  <size=12>(" + L.T(StepNames[Step]) + ")</size>" : "");
            }
            // Anchored 230 px from the right edge and 30 px from the bottom edge.
            var r = new Rect(Screen.width - 230, Screen.height - 30, 220, 26);
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(r.x + 8, r.y + 2, r.width, r.height), fpsText, fpsStyle);
        }
    }
}
