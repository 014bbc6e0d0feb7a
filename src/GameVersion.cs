using UnityEngine;

namespace MecaBestias
{
    // Una fuente única del número que se le muestra al jugador.
    //
    // Se lee de Resources/MecaBestiasVersion.txt; si no está o viene vacío, se muestra "sin número".
    public static class GameVersion
    {
        static string cached;
        public const int SaveFormat = 2;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Cleared when subsystems register, so a new play session reads the asset again
            // instead of keeping the previous run's text.
            cached = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void LogStartup()
        {
            var pipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
            string line = "[MecaBestias] versión=" + Text
                + " plataforma=" + Application.platform
                + " gráficos=" + SystemInfo.graphicsDeviceType
                + " pipeline=" + (pipeline != null ? pipeline.name : "ninguno")
                + " calidad=" + QualitySettings.names[QualitySettings.GetQualityLevel()];
            // Los materiales que vienen de Resources: si algo falla al cargar,
            // el juego sigue yendo y esto es la pista.
            foreach (var n in new[] { "MB_Lit", "MB_LitEmission", "MB_Terrain" })
            {
                var m = Resources.Load<Material>("MecaBestiasMaterials/" + n);
                line += " | " + n + "=" + (m == null ? "NO CARGA" : m.shader == null ? "sin shader"
                    : m.shader.name + (m.shader.isSupported ? " (ok)" : " (NO SOPORTADO)"));
            }
            Debug.Log(line);
        }

        public static string Text
        {
            get
            {
                if (cached == null)
                {
                    var t = Resources.Load<TextAsset>("MecaBestiasVersion");
                    // Trimmed, so a file holding only spaces or a trailing newline counts as empty.
                    // The fallback goes through L.T on every read, so it follows the language
                    // chosen after the start.
                    cached = t != null ? t.text.Trim() : "";
                }
                return cached.Length > 0 ? cached : L.T("sin número");
            }
        }
    }
}
