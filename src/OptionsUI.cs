/*
 * Shows the settings panel as an IMGUI overlay, either over a running game, which it pauses, or
 * from the title screen. Open and Close are static and bracket each session. Open records whether
 * it paused and the previous time scale; Close restores time and cursor lock and writes the
 * settings. Each OnGUI pass draws the controls, writes slider and toggle values straight into the
 * static Settings fields, and calls Settings.Apply so changes take effect live. The panel also
 * hosts save-code copy and paste, a two-step reset, a debug content-phase picker, and the
 * MoreGames overlay, which it draws last.
 */
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Panel de opciones (en juego o desde el título).</summary>
    public class OptionsUI : MonoBehaviour
    {
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// pausedGame decides whether Close restores time and relocks the cursor. It also decides
        /// whether the pause-only controls are drawn: the reset, Más juegos, and Guardar y salir.
        /// </summary>
        private static bool pausedGame;
        private static float prevTimeScale = 1f;
        /// <summary>0 sin pedir nada · 1 falta la confirmación de borrar · 2 falta la segunda.</summary>
        private static int resetStep;

        /// <summary>
        /// Resets the statics when the engine registers subsystems at startup, so a new play
        /// session starts with the panel closed and a time scale of 1 on record.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            IsOpen = false;
            pausedGame = false;
            prevTimeScale = 1f;
        }

        /// <summary>
        /// Settings.Load ignores repeat calls, so a second instance's Awake does not reread
        /// PlayerPrefs.
        /// </summary>
        private void Awake() { Settings.Load(); }

        public static void Open(bool pauseGame)
        {
            // A repeat Open is ignored. Otherwise a second pausing call would record the
            // already-zero time scale as prevTimeScale.
            if (IsOpen) return;
            IsOpen = true;
            pausedGame = pauseGame;
            if (pauseGame)
            {
                prevTimeScale = Time.timeScale;
                Time.timeScale = 0f;
            }
            // The cursor is freed every time so the panel can be clicked, even when it is opened
            // from gameplay.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static void Close()
        {
            // Every Close also shuts the MoreGames overlay, clears any half-done reset
            // confirmation, and saves the settings.
            if (!IsOpen) return;
            IsOpen = false;
            resetStep = 0;
            MoreGames.IsOpen = false;
            Settings.Save();
            if (pausedGame)
            {
                // If the time scale was already 0 when Open recorded it, 1 is restored instead, so
                // closing never leaves play frozen.
                Time.timeScale = prevTimeScale <= 0f ? 1f : prevTimeScale;
                GameManager gmp = GameManager.Instance;
                // The cursor is relocked only in active gameplay. On the title, or with the hangar
                // or a dialog open, it stays free.
                if (gmp != null && !gmp.InTitle && !gmp.HangarOpen && !gmp.DialogOpen) gmp.SetCursorLocked(true);
            }
            pausedGame = false;
        }

        private void OnGUI()
        {
            if (!IsOpen) return;
            UIKit.Begin();
            GUI.depth = -20;
            float W = UIKit.W, H = UIKit.H;
            UIKit.Fill(new Rect(0, 0, W, H), new Color(0, 0, 0, 0.65f));
            // The panel is 760×1040, centred in UIKit's W×H space. x and w leave 40-unit inner
            // margins, so w is 680.
            Rect r = new Rect((W - 760) / 2f, (H - 1040) / 2f, 760, 1040);
            GUI.Box(r, GUIContent.none, UIKit.Panel);
            float x = r.x + 40f, y = r.y + 26f, w = r.width - 80f;

            GUI.Label(new Rect(x, y, w, 44), pausedGame ? L.T("PAUSA · OPCIONES") : L.T("OPCIONES"), UIKit.Title);

            // Idioma: se guarda con el resto; si no coincide con el activo, aplica al reiniciar.
            bool eng = L.ChosenEnglish;
            // L.ChosenEnglish is the saved choice and L.En the language in use. The button flips
            // the choice, and both the toast and the restart hint below depend on whether the two
            // match after the flip.
            string langButton = L.T("Idioma / Language: <b>") + (eng ? L.T("English") : L.T("Español")) + "</b>  ►";
            if (GUI.Button(new Rect(x + w - 330f, y + 2f, 330f, 40f), langButton, UIKit.Button))
            {
                L.Choose(!eng);
                if (GameManager.Instance != null)
                    GameManager.Instance.Toast(L.ChosenEnglish == L.En
                            ? L.T("Listo: el juego ya está en este idioma.")
                            : L.T("El idioma cambia al reiniciar el juego. / The language changes after restarting the game."), 5f);
            }
            if (L.ChosenEnglish != L.En)
                GUI.Label(new Rect(x + w - 560f, y + 43f, 560f, 22f),
                    UIKit.Col("Restart the game to apply / Reinicia el juego para aplicarlo", MiniMap.GoalColor),
                    UIKit.Variant(UIKit.Small, TextAnchor.MiddleRight, 0, -1, -1, -1));
            y += 64f;

            // Slider writes through ref, so the static setting changes as the thumb moves. The
            // value text is built before the call from last frame's value; for example, Master 0.8
            // shows "80%".
            y = Slider(x, y, w, L.T("Volumen general"), ref Settings.Master, 0f, 1f,
                Mathf.RoundToInt(Settings.Master * 100) + "%");
            y = Slider(x, y, w, L.T("Efectos de sonido"), ref Settings.SfxVolume, 0f, 1f,
                Mathf.RoundToInt(Settings.SfxVolume * 100) + "%");
            y = Slider(x, y, w, L.T("Música"), ref Settings.MusicVolume, 0f, 1f,
                Mathf.RoundToInt(Settings.MusicVolume * 100) + "%");
            // Sensitivity runs from 0.3 to 3 and is shown with one decimal after an "x".
            y = Slider(x, y, w, L.T("Sensibilidad del mouse"), ref Settings.Sensitivity, 0.3f, 3f,
                "x" + Settings.Sensitivity.ToString("0.0"));
            // Zoom y campo de visión en la misma fila.
            float rw = (w - 20f) * 0.5f;
            // Camera distance and field of view share a row of two columns, each rw = (w-20)/2
            // wide. Each column is split 42% label, 38% slider and 18% value.
            GUI.Label(new Rect(x, y, rw * 0.42f, 34), L.T("Distancia cámara"), UIKit.Small);
            Settings.CamDistance = GUI.HorizontalSlider(new Rect(x + rw * 0.42f, y + 12f, rw * 0.38f, 20f),
                Settings.CamDistance, 0.7f, 1.6f);
            GUI.Label(new Rect(x + rw * 0.82f, y, rw * 0.18f, 34), "<b>x" + Settings.CamDistance.ToString("0.0") + "</b>", UIKit.Small);
            float col2 = x + rw + 20f;
            GUI.Label(new Rect(col2, y, rw * 0.42f, 34), L.T("Campo de visión"), UIKit.Small);
            // The FOV value is rounded every frame, so the field stays on whole degrees between 55
            // and 85.
            Settings.Fov = Mathf.Round(GUI.HorizontalSlider(new Rect(col2 + rw * 0.42f, y + 12f, rw * 0.38f, 20f),
                Settings.Fov, 55f, 85f));
            GUI.Label(new Rect(col2 + rw * 0.82f, y, rw * 0.18f, 34), "<b>" + Mathf.RoundToInt(Settings.Fov) + "°</b>",
                UIKit.Small);
            y += 50f;

            y = Toggle(x, y, w, L.T("Invertir eje vertical de la cámara"), ref Settings.InvertY);
            y = Toggle(x, y, w, L.T("Mostrar ayuda de controles al empezar"), ref Settings.ShowHelpOnStart);
            y = Toggle(x, y, w, L.T("Mostrar FPS (cuadros por segundo)"), ref Settings.ShowFps);
            y = Toggle(x, y, w, L.T("Bajar la calidad sola si el juego va lento"), ref Settings.AutoQuality);
            float junto = (w - 20f) * 0.5f;
            GUI.Label(new Rect(x, y, junto * 0.48f, 34f), L.T("Táctiles"), UIKit.Label);
            // TouchMode cycles 0→1→2→0. The display index is clamped because Load reads the stored
            // value without a range check. For example, 5 shows Nunca, and the next click gives
            // (5+1)%3 = 0.
            if (GUI.Button(new Rect(x + junto * 0.48f, y, junto * 0.52f, 36f),
                "<b>" + L.T(Settings.TouchModeNames[Mathf.Clamp(Settings.TouchMode, 0, 2)]) + "</b>  ►", UIKit.Button))
                Settings.TouchMode = (Settings.TouchMode + 1) % 3;
            // Al lado, el modo de la mira: un solo botón recorre los tres.
            float xo = x + junto + 20f;
            GUI.Label(new Rect(xo, y, junto * 0.30f, 34f), L.T("Mira"), UIKit.Label);
            // The label shows AimAssist.Mode, while a click advances Settings.AimMode through 0,
            // 1, 2 and then calls AimAssist.Release.
            if (GUI.Button(new Rect(xo + junto * 0.30f, y, junto * 0.70f, 36f),
                "<b>" + AimAssist.ModeNames[AimAssist.Mode] + "</b>  ►", UIKit.Button))
            {
                Settings.AimMode = (Settings.AimMode + 1) % 3;
                AimAssist.Release();
            }
            y += 40f;
            // The hint follows AimAssist's mode constants. Any mode that is neither Manual nor
            // Assisted gets the lock-on description.
            string blurb = AimAssist.Mode == AimAssist.Manual
                ? L.T("El disparo va justo al centro de la pantalla.")
                : AimAssist.Mode == AimAssist.Assisted
                    ? L.T("Cerca de un enemigo, la mira se pone roja y el tiro va a él.")
                    : L.T("Tab o clic de rueda fija; otra vez = siguiente; mantener = soltar.");
            GUI.Label(new Rect(x, y, w, 26f), UIKit.Col(blurb + L.T(" (PvP: siempre manual)"), Color.gray), UIKit.Small);
            y += 34f;
            bool wasFull = Settings.Fullscreen;
            y = Toggle(x, y, w, L.T("Pantalla completa"), ref Settings.Fullscreen);
            // Fullscreen is applied right after the toggle flips, before the rest of the panel is
            // drawn.
            if (wasFull != Settings.Fullscreen) Settings.Apply();

            // Calidad gráfica
            string[] qn = QualitySettings.names;
            // Quality -1 means the engine's own level, so the arrows step from the current level.
            // For example, with the engine at 2, ◄ stores 1.
            int q = Settings.Quality >= 0 ? Settings.Quality : QualitySettings.GetQualityLevel();
            GUI.Label(new Rect(x, y, w * 0.5f, 34), L.T("Calidad gráfica"), UIKit.Label);
            // GUI.Button is evaluated first, so the arrow is drawn even with no quality levels,
            // and the click is then ignored. Steps clamp at both ends instead of wrapping.
            if (GUI.Button(new Rect(x + w * 0.5f, y, 50f, 36f), "◄", UIKit.Button) && qn.Length > 0)
            {
                Settings.Quality = Mathf.Max(0, q - 1);
                Settings.Apply();
            }
            GUI.Label(new Rect(x + w * 0.5f + 56f, y, w * 0.5f - 112f, 36f),
                "<b>" + (qn.Length > 0 ? qn[Mathf.Clamp(q, 0, qn.Length - 1)] : "-") + "</b>",
                new GUIStyle(UIKit.Label) { alignment = TextAnchor.MiddleCenter });
            if (GUI.Button(new Rect(x + w - 50f, y, 50f, 36f), "►", UIKit.Button) && qn.Length > 0)
            {
                Settings.Quality = Mathf.Min(qn.Length - 1, q + 1);
                Settings.Apply();
            }
            y += 56f;
            // Apply runs on every GUI pass while the panel is open, so slider changes are heard
            // and seen at once. Quality and screen mode only change when they differ from the
            // current ones.
            Settings.Apply();

            // This is a debug-only phase picker whose arrows wrap across 0–7. For example, ► on 7
            // goes to 0 and ◄ on 0 goes to 7.
            if (GameManager.DebugKeys)
            {
                int tp = Content.TestPhaseSetting;
                GUI.Label(new Rect(x, y, w * 0.5f, 34), L.T("Contenido (pruebas)"), UIKit.Label);
                if (GUI.Button(new Rect(x + w * 0.5f, y, 50f, 36f), "◄", UIKit.Button)) Content.SetTestPhase(tp <= 0 ? 7 : tp - 1);
                GUI.Label(new Rect(x + w * 0.5f + 56f, y, w * 0.5f - 112f, 36f),
                    "<b>" + Content.PhaseNames[Mathf.Clamp(tp, 0, 7)] + "</b>",
                    new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleCenter });
                if (GUI.Button(new Rect(x + w - 50f, y, 50f, 36f), "►", UIKit.Button)) Content.SetTestPhase(tp >= 7 ? 0 : tp + 1);
                y += 40f;
                GUI.Label(new Rect(x, y, w, 30), UIKit.Col(L.T("Se aplica al volver a abrir el juego. Activa ahora: ") + Content.ActiveName, Color.gray), UIKit.Small);
                y += 34f;
            }

            // ── Tu partida: copiar / pegar y reiniciar ─────────────
            GameManager gm = GameManager.Instance;
            // The save-code section appears only when a GameManager with a loaded profile exists.
            if (gm != null && gm.Profile != null)
            {
                GUI.Label(new Rect(x, y, w, 34), L.T("<b>Tu partida</b>  ") + UIKit.Col(
                    L.T("(de la demo a la versión completa, o a otra PC)"), Color.gray), UIKit.Label);
                y += 38f;
                float bw = (w - 20f) / 2f;
                if (GUI.Button(new Rect(x, y, bw, 44f), L.T("Copiar código de partida"), UIKit.Button))
                    SaveTransfer.Export(gm);
                // Pasting is disabled while SaveTransfer reports that a restart is needed. While
                // an import is pending, the same button becomes the confirmation.
                GUI.enabled = !SaveTransfer.NeedsRestart;
                string pasteLabel = SaveTransfer.Pending ? L.T("<b>Confirmar: reemplazar mi partida</b>") : L.T("Pegar código de partida");
                if (GUI.Button(new Rect(x + bw + 20f, y, bw, 44f), pasteLabel, UIKit.Button))
                    SaveTransfer.Import(gm);
                GUI.enabled = true;
                y += 50f;
                if (!string.IsNullOrEmpty(SaveTransfer.Message))
                {
                    var ms = new GUIStyle(UIKit.Small) { wordWrap = true };
                    // The message height is measured with word wrap at the panel width, so a long
                    // message pushes the following rows down instead of overlapping them.
                    float mh = ms.CalcHeight(new GUIContent(SaveTransfer.Message), w) + 6f;
                    GUI.Label(new Rect(x, y, w, mh), UIKit.Col(SaveTransfer.Message, UIKit.Accent), ms);
                    y += mh + 6f;
                }

                // Reset is offered only from the in-game pause and takes three clicks. resetStep
                // goes 0→1→2, and the third click erases the progress.
                if (pausedGame && !gm.InTitle)
                {
                    if (resetStep == 0)
                    {
                        if (GUI.Button(new Rect(x, y, bw, 40f), UIKit.Col(L.T("Empezar de cero…"), new Color(1f, 0.55f, 0.45f)), UIKit.Button))
                            resetStep = 1;
                    }
                    else
                    {
                        GUI.Label(new Rect(x, y, w * 0.45f, 40), UIKit.Col(
                            resetStep == 1 ? L.T("¿Borrar TODO tu progreso?") : L.T("Última confirmación: no se puede deshacer."),
                            new Color(1f, 0.5f, 0.4f)), UIKit.Small);
                        if (GUI.Button(new Rect(x + w * 0.46f, y, w * 0.28f, 40f), resetStep == 1 ? L.T("Sí, borrar") : L.T("<b>Borrar todo</b>"), UIKit.Button))
                        {
                            if (resetStep == 1) resetStep = 2;
                            else
                            {
                                // Close runs before RestartFromScratch, so the time scale is
                                // restored and the settings saved first.
                                resetStep = 0;
                                Close();
                                gm.RestartFromScratch();
                            }
                        }
                        // Cancelar returns to the first button from either confirmation step.
                        if (GUI.Button(new Rect(x + w * 0.76f, y, w * 0.24f, 40f), L.T("Cancelar"), UIKit.Button)) resetStep = 0;
                    }
                    y += 50f;
                }
            }

            // Guía del juego, solo en partida.
            if (GameManager.Instance != null && !GameManager.Instance.InTitle
                    && GUI.Button(new Rect(x, y, 260f, 36f), L.T("<b>Guía del juego</b>  [J]"), UIKit.Button))
            {
                // Because of the && order, the guide button is drawn only during a run. Close
                // restores the paused time scale before the guide opens.
                Close();
                if (Tutorials.Instance != null) Tutorials.Instance.OpenGuide(null);
            }
            GUI.Label(new Rect(x + 276, y, w - 276, 50), UIKit.Col(L.T("Controles: F1 muestra/oculta la ayuda en pantalla con todas las teclas."), Color.gray), UIKit.Small);
            y += 50f;

            // Tres botones con pausa (Continuar · Más juegos · Guardar y salir); si no, solo Listo.
            float bw0 = pausedGame ? (w - 40f) / 3f : (w - 20f) / 2f;
            // bw0 gives three equal buttons with two 20-unit gaps when paused; for example, w =
            // 680 gives about 213.3 each. Otherwise there is a single Listo button, (680-20)/2 =
            // 330 wide. This row is anchored to the panel's bottom edge, not to y.
            if (GUI.Button(new Rect(x, r.yMax - 90f, bw0, 56f), pausedGame ? L.T("<b>Continuar</b>  [Esc]") : L.T("<b>Listo</b>"), UIKit.Button))
                Close();
            // Más juegos only sets the overlay flag; MoreGames.Draw at the end of this pass
            // renders it.
            if (pausedGame && GUI.Button(new Rect(x + bw0 + 20f, r.yMax - 90f, bw0, 56f), UIKit.Col(L.T("Más juegos"), UIKit.Accent), UIKit.Button))
                MoreGames.IsOpen = true;
            if (pausedGame && GUI.Button(new Rect(x + 2f * (bw0 + 20f), r.yMax - 90f, bw0, 56f), L.T("Guardar y salir"), UIKit.Button))
            {
                // Saves the run if a GameManager exists, then the settings, before asking the
                // application to quit.
                GameManager gms = GameManager.Instance;
                if (gms != null) gms.Save();
                Settings.Save();
                Application.Quit();
            }
            // The overlay is drawn after every options control so it covers them. Draw returns
            // immediately while the overlay is closed.
            MoreGames.Draw();
        }

        /// <summary>
        /// This shared row helper lays out a label at 45%, a slider at 40% and the value text at
        /// 88% of the width. It returns the next row's y, 50 below.
        /// </summary>
        private static float Slider(float x, float y, float w, string label, ref float value, float min, float max, string shown)
        {
            GUI.Label(new Rect(x, y, w * 0.45f, 34), label, UIKit.Label);
            value = GUI.HorizontalSlider(new Rect(x + w * 0.45f, y + 12f, w * 0.4f, 20f), value, min, max);
            GUI.Label(new Rect(x + w * 0.88f, y, w * 0.12f, 34), "<b>" + shown + "</b>", UIKit.Label);
            return y + 50f;
        }

        /// <summary>
        /// Draws a checkbox as a 44×36 button that shows X when on. Clicking flips the ref value,
        /// and the helper returns y+50.
        /// </summary>
        private static float Toggle(float x, float y, float w, string label, ref bool value)
        {
            if (GUI.Button(new Rect(x, y, 44f, 36f), value ? "<b>X</b>" : "", UIKit.Button)) value = !value;
            GUI.Label(new Rect(x + 56, y, w - 56, 36), label, UIKit.Label);
            return y + 50f;
        }
    }
}
