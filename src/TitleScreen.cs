using System;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Pantalla de título de <b>MecaBestias</b>: la portada a pantalla completa con el título y un menú con pinta de juego. Jugar (o Continuar si ya hay partida), Nueva partida (si la hay, lo confirma antes de borrar), Opciones, Créditos y Salir.</summary>
    public class TitleScreen : MonoBehaviour
    {
        System.Action pending;      // accion pendiente (al final del frame)
        bool confirmNew;
        bool showCredits;

        // Tope de espera si la nube no responde: pasado esto se entra igual.
        const float CloudWaitMax = 8f;
        float cloudWaitStart = -1f;

        GUIStyle sideStyle;
        GUIStyle noticeStyle;

        void Update()
        {
            // OnGUI runs several times per frame, so actions picked there are only stored and run
            // here, once. Clearing the field before the call keeps any action the call stores for
            // the next frame.
            if (pending != null) { var a = pending; pending = null; a(); }
        }

        void OnGUI()
        {
            var gm = GameManager.Instance;
            if (gm == null || !gm.InTitle) return;
            UIKit.Begin();
            // A lower depth draws this OnGUI above other behaviours with a higher depth.
            GUI.depth = -10;
            float W = UIKit.W, H = UIKit.H;

            // Portada a pantalla completa.
            var full = new Rect(0f, 0f, W, H);
            UIKit.Fill(full, Color.black);
            var cover = ArtLibrary.Get("portada");
            // The cover is optional. Without it, only the black fill and the overlays show.
            if (cover != null) UIKit.Image(full, cover, 1.7768332f, true);
            // Viñeta oscura a los lados para que el menú y el título se lean bien.
            for (int i = 0; i < 12; i++)
                UIKit.Fill(new Rect(0f, 0f, W * (0.62f - i * 0.03f), H), new Color(0f, 0f, 0f, 0.07f));
            UIKit.Fill(new Rect(0f, H - 60f, W, 60f), new Color(0f, 0f, 0f, 0.5f));

            // Título.
            float x = 90f, y = 150f;
            // Shadow first, offset 5 px, so the main title paints on top of it.
            GUI.Label(new Rect(x + 5f, y + 5f, 1200f, 140f), "MECABESTIAS", UIKit.HeroShadow);
            GUI.Label(new Rect(x, y, 1200f, 140f), "MECABESTIAS", UIKit.Hero);
            GUI.Label(new Rect(x + 8f, y + 135f, 900f, 40f), UIKit.Col(L.T("Pilotos y bestias mecánicas en un mundo abierto"), UIKit.Accent), UIKit.Big);

            // Menu.
            bool hasSave = gm.Profile != null && gm.Profile.beasts.Count > 0;
            // `by` is the top of the first button and grows by bh + gap per row. For example, 470,
            // 556, 642.
            float bw = 420f, by = 470f, bh = 70f, gap = 16f;

            // Mientras llega el veredicto de la nube NO se entra a jugar con un
            // guardado que quizá se va a sustituir. Pasado un tiempo máximo se
            // entra igual y se revisa por detrás.
            bool cloudWait = false;
            if (CloudSave.StartupPending)
            {
                // The start time is latched on the first frame the check is seen pending and never
                // reset. Unscaled time keeps the cap counting even if the time scale is zero.
                if (cloudWaitStart < 0f) cloudWaitStart = Time.unscaledTime;
                // After CloudWaitMax seconds this turns false even while the check is still
                // pending, so the menu unlocks. For example, a start at 2.0 s unlocks at 10.0 s.
                cloudWait = Time.unscaledTime - cloudWaitStart < CloudWaitMax;
            }
            // Partida importada: para poder usarla hay que reiniciar el juego
            // (releer el guardado limpio desde disco).
            bool needRestart = SaveTransfer.NeedsRestart || CloudSave.Restarting;
            // True only when no overlay is open. It gates every button so clicks on the title
            // can't act behind the options, credits, cloud modal or more games screens.
            bool noOverlay = !OptionsUI.IsOpen && !showCredits && !CloudSave.ModalOpen && !MoreGames.IsOpen;

            // Aviso de carga de guardado fallida (fallo ya marcado en pantalla).
            DrawLoadNotice(x, by - 14f);

            // Más juegos de JalraTro (visible siempre en el título).
            GUI.enabled = noOverlay;
            if (GUI.Button(new Rect(W - 470f, H - 150f, 440f, 70f),
                UIKit.Col(L.T("Más juegos de JalraTro"), UIKit.Accent), UIKit.BigButton))
                MoreGames.IsOpen = true;

            if (!confirmNew)
            {
                GUI.enabled = noOverlay && !cloudWait && !needRestart;
                if (GUI.Button(new Rect(x, by, bw, bh), hasSave ? L.T("►  Continuar") : L.T("►  Jugar"), UIKit.BigButton))
                    pending = () => gm.StartGame(false);
                // Re-enabled so the side note is not drawn dimmed like the disabled button.
                GUI.enabled = true;
                // Estado de la nube (letra pequeña al lado del botón).
                string note = needRestart ? L.T("Cierra y vuelve a abrir el juego para usar la partida importada")
                    : cloudWait ? L.T("Revisando tu partida en la nube…") : null;
                if (note != null)
                {
                    // Built once and reused on later OnGUI calls.
                    if (sideStyle == null) sideStyle = new GUIStyle(UIKit.Label) { alignment = TextAnchor.MiddleLeft, wordWrap = true };
                    GUI.Label(new Rect(x + bw + 22f, by, 620f, bh), UIKit.Col(note, UIKit.Accent), sideStyle);
                }
                // Unlike Play, this stays usable when only the imported save is waiting for a
                // restart.
                GUI.enabled = noOverlay && !cloudWait && !CloudSave.Restarting;
                by += bh + gap;
                if (GUI.Button(new Rect(x, by, bw, bh), L.T("Nueva partida"), UIKit.BigButton))
                {
                    // With a save, the first click only opens the confirmation. The save is wiped
                    // only by the confirm button.
                    if (hasSave) confirmNew = true;
                    else pending = () => gm.StartGame(true);
                }
                GUI.enabled = noOverlay;
                by += bh + gap;
                if (GUI.Button(new Rect(x, by, bw, bh), L.T("Opciones"), UIKit.BigButton)) OptionsUI.Open(false);
                by += bh + gap;
                if (GUI.Button(new Rect(x, by, bw, bh), L.T("Créditos"), UIKit.BigButton)) showCredits = true;
                if (Content.IsDemo)
                {
                    by += bh + gap;
                    if (GUI.Button(new Rect(x, by, bw, bh), UIKit.Col(L.T("Versión completa (PC 3D)"), UIKit.Accent), UIKit.BigButton))
                        Content.OpenFullVersion();
                }
                // Salir del juego: la web no permite cerrarse (causaba pantalla blanca), así que sólo va en escritorio/móvil.
                if (Application.platform != RuntimePlatform.WebGLPlayer)
                {
                    by += bh + gap;
                    // Quitting is deferred to Update like the other actions.
                    if (GUI.Button(new Rect(x, by, bw, bh), L.T("Salir"), UIKit.BigButton)) pending = Quit;
                }

                if (hasSave)
                {
                    var p = gm.Profile; var a = p.ActiveBeast;
                    // Singular form only when exactly one beast is saved.
                    string info = L.T("Partida guardada: ") + p.beasts.Count + (p.beasts.Count == 1 ? L.T(" bestia") : L.T(" bestias"))
                        + "  ·  " + p.credits + L.T(" créditos") + (a != null ? L.T("  ·  activa: ") + a.DisplayName + " " + L.T("Nv ") + a.level : "");
                    GUI.Label(new Rect(x + 4f, by + bh + 10f, 900f, 30f), info, UIKit.Small);
                }
            }
            else
            {
                GUI.Label(new Rect(x, by, 700f, 40f), UIKit.Col(L.T("¿Empezar de cero? Se borrará tu partida guardada."), new Color(1f, 0.55f, 0.45f)), UIKit.Big);
                by += 60f;
                GUI.enabled = noOverlay && !CloudSave.Restarting;
                // Leave the confirmation state before starting, so the title shows the normal menu
                // if it appears again.
                if (GUI.Button(new Rect(x, by, bw, bh), L.T("Sí, nueva partida"), UIKit.BigButton)) { confirmNew = false; pending = () => gm.StartGame(true); }
                GUI.enabled = noOverlay;
                by += bh + gap;
                if (GUI.Button(new Rect(x, by, bw, bh), L.T("Cancelar"), UIKit.BigButton)) confirmNew = false;
            }

            // Re-enable GUI before the footer and the credits panel. Credits open makes noOverlay
            // false, and without this reset its back button would be disabled.
            GUI.enabled = true;
            GUI.Label(new Rect(30f, H - 46f, W - 60f, 32f), "<b>" + UIKit.Col("ALPHA", UIKit.Accent) + "</b>" + UIKit.Col(L.T("  ·  Acceso anticipado: el juego sigue en desarrollo  ·  JalraTro Studios"), new Color(0.86f, 0.86f, 0.86f)), UIKit.Small);
            // Versión y, en la build privada, en qué fase de prueba se está (a la vista para no perderse ni
            // renumerar saves al avanzar). En la web no hay que pensar en fases: solo se ve el número.
            string phaseTag = Content.CurrentPhase >= 99 && !Content.IsDemo ? L.T("Versión de pruebas") : Content.ActiveName;
            GUI.Label(new Rect(W - 620f, H - 46f, 590f, 32f), UIKit.Col(phaseTag + "   ·   ", Color.gray) + UIKit.Col(L.T("Versión ") + GameVersion.Text, Color.white),
                new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleRight });

            if (showCredits) Credits(W, H);
            // IMGUI paints in call order, so this last call draws over the title and credits.
            MoreGames.Draw();   // las tarjetas de /games (si hay, sobre todo lo demás)
        }

        // Cuadro de aviso persistente si algún guardado falló al leerse (importación o arranque).
        void DrawLoadNotice(float x, float bottom)
        {
            string full = GameManager.LoadNotice;
            if (string.IsNullOrEmpty(full)) return;
            if (noticeStyle == null) noticeStyle = new GUIStyle(UIKit.Small) { wordWrap = true, richText = true };
            float w = 820f;
            string content = "<b>" + UIKit.Col(L.T("AVISO SOBRE TU PARTIDA"), new Color(1f, 0.6f, 0.45f)) + "</b>\n" + UIKit.Col(full, Color.white);
            // Text is measured at the inner width of 786 px. The extra 28 px is the 14 px top and
            // bottom padding used by the label below.
            float h = noticeStyle.CalcHeight(new GUIContent(content), w - 34f) + 28f;
            var box = new Rect(x, bottom - h, w, h);
            UIKit.Fill(box, new Color(0.30f, 0.05f, 0.03f, 0.93f));
            UIKit.Fill(new Rect(box.x, box.y, 6f, box.height), new Color(1f, 0.45f, 0.3f));
            GUI.Label(new Rect(box.x + 20f, box.y + 14f, w - 34f, h - 28f), content, noticeStyle);
        }

        public void SetCreditsVisible(bool v) { showCredits = v; }

        // ---- créditos ----
        void Credits(float W, float H)
        {
            UIKit.Fill(new Rect(0f, 0f, W, H), new Color(0f, 0f, 0f, 0.82f));
            var s = new Rect((W - 900f) / 2f, (H - 860f) / 2f, 900f, 860f);
            GUI.Box(s, GUIContent.none, UIKit.Panel);
            float x = s.x + 50f, y = s.y + 34f, w = s.width - 100f;
            var name = new GUIStyle(UIKit.Label) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            var small = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            GUI.Label(new Rect(x, y, w, 60f), "<b>MECABESTIAS</b>", new GUIStyle(UIKit.Title) { alignment = TextAnchor.MiddleCenter, fontSize = 44 });
            y += 64f;
            GUI.Label(new Rect(x, y, w, 30f), UIKit.Col(L.T("Alpha · Acceso anticipado · Versión ") + GameVersion.Text, UIKit.Accent), small);
            y += 50f;
            var rows = new (string, string)[]
            {
                (L.T("Un juego de"), L.T("JalraTro Studios")),
                (L.T("Diseño, dirección y producción"), L.T("JalraTro Studios")),
                (L.T("Programación, modelos 3D, música y sonidos"), L.T("Hechos por código para este juego, con ayuda de IA (Claude, de Anthropic)")),
                (L.T("Arte conceptual e ilustraciones"), L.T("Creados con herramientas de IA generativa y elegidos por JalraTro Studios")),
                (L.T("Motor"), L.T("Unity · Universal Render Pipeline")),
                (L.T("Gracias"), L.T("A los primeros pilotos que probaron la alpha y nos dijeron qué mejorar")),
            };
            foreach (var row in rows)
            {
                GUI.Label(new Rect(x, y, w, 28f), UIKit.Col(row.Item1.ToUpper(), Color.gray), small); y += 30f;
                // Each name row takes the height of its wrapped text, so long entries push the
                // following rows down.
                float hh = name.CalcHeight(new GUIContent("<b>" + row.Item2 + "</b>"), w) + 4f;
                GUI.Label(new Rect(x, y, w, hh), "<b>" + row.Item2 + "</b>", name);
                y += hh + 18f;
            }
            // Anchored to the panel's bottom, not to the running y.
            GUI.Label(new Rect(x, s.yMax - 140f, w, 50f), UIKit.Col(L.T("© 2026 JalraTro Studios. MecaBestias sigue en desarrollo: gracias por jugarlo desde tan temprano."), Color.gray), small);
            if (GUI.Button(new Rect(s.center.x - 160f, s.yMax - 82f, 320f, 56f), L.T("<b>Volver</b>"), UIKit.Button)) showCredits = false;
            // Escape also closes the panel. Use() consumes the key so later handlers this frame
            // don't act on it.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { showCredits = false; Event.current.Use(); }
        }

        void Quit()
        {
            Application.Quit();
        }
    }
}
