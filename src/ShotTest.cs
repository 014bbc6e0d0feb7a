using System;
using System.Collections;
using System.Text;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Verificación de arranque. Captura la pantalla de título y los créditos, entra a la
    /// partida y captura cada calidad gráfica, de la más alta a la más baja.
    /// Salida: capturas .png sin marco y resultado.txt con el brillo medio por imagen;
    /// las casi negras se marcan.
    /// Se activa con  -mbshot <carpeta>.
    /// La partida no se guarda (vale para tocarla sin perder la de uno).
    /// </summary>
    public class ShotTest : MonoBehaviour
    {
        static string outDir;

        public static bool Requested
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                // A trailing -mbshot with no folder after it does not count. Reading Requested
                // also sets outDir as a side effect.
                for (int i = 0; i < a.Length - 1; i++)
                    if (a[i] == "-mbshot") { outDir = a[i + 1]; return true; }
                return false;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Never runs in the editor.
            if (Application.isEditor || !Requested) return;
            GameManager.NoSave = true;
            // Keeps frames and coroutines running when the window lacks focus.
            Application.runInBackground = true;
            var go = new GameObject("PruebaDeImagen");
            DontDestroyOnLoad(go);
            go.AddComponent<ShotTest>();
        }

        IEnumerator Start()
        {
            System.IO.Directory.CreateDirectory(outDir);
            var log = new StringBuilder();
            log.AppendLine("calidades: " + string.Join(", ", QualitySettings.names) +
                           " · inicial=" + QualitySettings.names[QualitySettings.GetQualityLevel()]);
            // Waits up to 60 s of real time for the title world. After that it captures whatever
            // is on screen.
            float limite = Time.realtimeSinceStartup + 60f;
            while ((GameManager.Instance == null || !GameManager.Instance.InTitle ||
                    GameManager.Instance.World == null) && Time.realtimeSinceStartup < limite)
                yield return null;
            // Realtime waits are unaffected by timeScale.
            yield return new WaitForSecondsRealtime(3f);           // la caída de los bloques
            yield return Capture("titulo", log);

            TitleScreen ts = FindFirstObjectByType<TitleScreen>();
            if (ts != null)
            {
                ts.SetCreditsVisible(true);
                yield return new WaitForSecondsRealtime(1f);
                yield return Capture("creditos", log);
                ts.SetCreditsVisible(false);
            }

            GameManager g = GameManager.Instance;
            if (g != null) g.StartGame(false);   // continuar, no "nueva"
            yield return new WaitForSecondsRealtime(8f);           // mundo, enemigos y arena

            // Del más exigente al más flojo.
            for (int lv = QualitySettings.names.Length - 1; lv >= 0; lv--)
            {
                // true also applies the expensive setting changes.
                QualitySettings.SetQualityLevel(lv, true);
                yield return new WaitForSecondsRealtime(3f);       // que vuelva a pintar con la calidad nueva
                yield return Capture("juego_calidad_" + lv + "_" + QualitySettings.names[lv], log);
            }

            System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "resultado.txt"), log.ToString());
            Application.Quit();
        }

        IEnumerator Capture(string name, StringBuilder log)
        {
            // Waits until rendering has finished so the capture holds the complete frame.
            yield return new WaitForEndOfFrame();
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();   // sin marco de ventana
            Color32[] px = tex.GetPixels32();
            long suma = 0;
            // Roughly 5000 pixels are sampled. At 1920×1080 the stride is 414.
            int paso = Mathf.Max(1, px.Length / 5000);
            int n = 0;
            for (int i = 0; i < px.Length; i += paso)
            { suma += px[i].r + px[i].g + px[i].b; n++; }
            // Average channel value from 0 to 255. Below 8 the image is flagged as black.
            float brillo = suma / (float)(n * 3);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(outDir, name + ".png"), tex.EncodeToPNG());
            log.AppendLine(name + ": brillo promedio " + brillo.ToString("F1") + (brillo < 8f ? "  ← NEGRA" : ""));
            // Frees the captured texture, since one is created per capture.
            Destroy(tex);
        }
    }
}
