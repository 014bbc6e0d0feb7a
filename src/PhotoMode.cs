/*
 * Turns the main camera into a free-flying photo camera while the game is frozen. Update waits for
 * the photo key and calls Enter, which stores the camera's field of view, the time scale and the
 * follow component so that Exit can restore them. While the mode is active, Update moves and aims
 * the camera with unscaled time, because timeScale is 0. OnGUI draws the hints and buttons and, on
 * touch devices, writes holdMove, holdUp and the look angles that Update consumes. Capture runs as
 * a coroutine, and its capturing flag both hides the interface and pauses camera control until the
 * PNG is written.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Modo foto: congela el mundo y deja volar la cámara libremente para encuadrar una
    /// captura, que se guarda como PNG en Application.persistentDataPath/Fotos/.
    /// Controles: WASD/flechas mover, ratón (o arrastrar en móvil) mirar, Espacio/C subir/bajar,
    /// Shift rápido, Q/R zoom del objetivo, E foto, F1 ocultar textos de ayuda, P/Esc salir.
    /// </summary>
    public class PhotoMode : MonoBehaviour
    {
        /// <summary>
        /// Static so other code can check whether photo mode is running.
        /// </summary>
        public static bool Active { get; private set; }

        Transform cam;
        Camera cam3d;
        /// <summary>
        /// Disabled on Enter so it does not fight the free camera, and re-enabled on Exit.
        /// </summary>
        Behaviour follow;          // el FollowCam que controla la cámara en juego
        float yaw, pitch;
        /// <summary>
        /// prevFov holds the field of view before Enter and is put back on Exit.
        /// </summary>
        float fov = 60, prevFov = 60;
        /// <summary>
        /// Stores the time scale from before entering so Exit can bring it back.
        /// </summary>
        float prevScale = 1f;
        bool hideHints;
        /// <summary>
        /// Starts far in the past so no flash or saved-path label shows before the first photo.
        /// </summary>
        float flashT = -10f;
        bool capturing;

        public static string LastPath { get; private set; }

        void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.Profile == null) return;

            if (!Active)
            {
                // Entering is refused during the title screen, hangar, dialogs, options or map, so
                // the mode never opens over another screen.
                if (GInput.Down(GKey.Photo) && !gm.InTitle && !gm.HangarOpen && !gm.DialogOpen && !OptionsUI.IsOpen && !gm.ShowMap)
                    Enter(gm);
                return;
            }

            // Both Escape and the photo key leave the mode, and this is checked before the capture
            // guard so leaving works even mid-capture.
            if (GInput.Down(GKey.Escape) || GInput.Down(GKey.Photo)) { Exit(gm); return; }
            if (capturing || cam == null) return;

            float dt = Time.unscaledDeltaTime;

            // Mira: ratón (bloqueado) en PC; en móvil se mira arrastrando por la pantalla (ver OnGUI).
            if (!TouchControls.Active && Cursor.lockState == CursorLockMode.Locked)
            {
                Vector2 lk = GInput.LookDelta();
                // Mouse look turns 0.12 degrees per unit of look delta, and vertical input is
                // subtracted so moving the mouse up tilts the view up.
                yaw += lk.x * 0.12f; pitch -= lk.y * 0.12f;
            }
            // The clamp stops at ±85 so the view never flips over the poles.
            pitch = Mathf.Clamp(pitch, -85f, 85f);
            cam.rotation = Quaternion.Euler(pitch, yaw, 0f);

            // holdMove and holdUp come from the on-screen buttons drawn in OnGUI.
            Vector2 m = GInput.Move() + holdMove;
            float up = (GInput.HeldKey(GKey.Jump) ? 1f : 0f) - (GInput.HeldKey(GKey.Summon) ? 1f : 0f) + holdUp;
            float spd = GInput.HeldKey(GKey.Sprint) ? 30f : 10f;
            Vector3 mv = cam.forward * m.y + cam.right * m.x + Vector3.up * up;
            // Uses unscaled delta time because the world is frozen at timeScale 0. At 10 units/s,
            // or 30 with sprint, one 0.016 s frame moves about 0.16 units.
            Vector3 np = cam.position + mv * spd * dt;

            var pp = gm.PlayerPosition;
            Vector3 d = np - pp;
            // For example, a camera 75 units from the player is pulled back along the same
            // direction to exactly 60.
            if (d.magnitude > 60f) np = pp + d.normalized * 60f;   // no te pierdes del juego
            // Outside the arena, the camera stays at least 0.6 units above the ground height at
            // its new position.
            if (!gm.InArena) np.y = Mathf.Max(np.y, gm.GroundHeight(np) + 0.6f);
            cam.position = np;

            // Holding the key changes the field of view by 30 degrees per second, kept between 15
            // and 90.
            if (GInput.HeldKey(GKey.Special)) fov = Mathf.Max(15, fov - 30f * dt);
            if (GInput.HeldKey(GKey.Overdrive)) fov = Mathf.Min(90, fov + 30f * dt);
            if (cam3d != null) cam3d.fieldOfView = fov;

            if (GInput.Down(GKey.Help)) hideHints = !hideHints;
            if (GInput.Down(GKey.Interact)) StartCoroutine(Capture(gm));
        }

        public void Enter(GameManager gm)
        {
            cam3d = Camera.main;
            if (cam3d == null) return;
            cam = cam3d.transform;
            follow = gm.Cam;
            if (follow != null) follow.enabled = false;
            prevFov = cam3d.fieldOfView; fov = prevFov;
            Vector3 e = cam.eulerAngles;
            // eulerAngles returns x in 0–360, so 350 becomes −10 to match the ±85 clamp in Update.
            yaw = e.y; pitch = e.x > 180 ? e.x - 360 : e.x;
            prevScale = Time.timeScale; Time.timeScale = 0f;
            Active = true;
            if (!TouchControls.Active) gm.SetCursorLocked(true);
        }

        public void Exit(GameManager gm)
        {
            Active = false;
            // If the game was already paused on entry (scale 0), it resumes at 1 instead of
            // staying frozen.
            Time.timeScale = prevScale <= 0 ? 1f : prevScale;
            if (cam3d != null) cam3d.fieldOfView = prevFov;
            if (follow != null) follow.enabled = true;
            holdMove = Vector2.zero; holdUp = 0;
        }

        IEnumerator Capture(GameManager gm)
        {
            capturing = true;
            // OnGUI returns early while capturing, so waiting one frame lets a frame render
            // without the interface.
            yield return null;                 // oculta la interfaz antes de capturar
            // Waits until rendering finishes so the screenshot holds the full frame.
            yield return new WaitForEndOfFrame();
            string name = "MecaBestias_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png";
            try
            {
                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                byte[] png = tex.EncodeToPNG();
                Destroy(tex);
                string dir = Path.Combine(Application.persistentDataPath, "Fotos");
                Directory.CreateDirectory(dir);
                LastPath = Path.Combine(dir, name);
                File.WriteAllBytes(LastPath, png);
                // The photo count only rises on a successful write.
                gm.Profile.photos++;
                Sfx.Play2D(Sfx.Coin, 0.7f);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("No se pudo sacar la foto: " + ex.Message);
                // A null LastPath hides the "saved" label.
                LastPath = null;
            }
            capturing = false;
            // The flash starts even after a failure.
            flashT = Time.unscaledTime;
        }

        // ---------- interfaz ----------
        void OnGUI()
        {
            if (!Active || capturing) { return; }
            UIKit.Begin();
            GUI.depth = -5;
            float w = UIKit.W, h = UIKit.H;

            float fl = Time.unscaledTime - flashT;
            // The white overlay fades from 0.6 alpha to zero over 0.3 s, so at 0.15 s its alpha is
            // 0.3.
            if (fl < 0.3f) UIKit.Fill(new Rect(0, 0, w, h), new Color(1, 1, 1, 0.6f * (1f - fl / 0.3f)));
            if (fl < 3f && LastPath != null)
                GUI.Label(new Rect(20, h - 120, w - 40, 30), UIKit.Col(L.T("Foto guardada: ") + LastPath, new Color(0.6f, 1f, 0.6f)), UIKit.Small);

            if (hideHints) return;

            GUI.Label(new Rect(20, 20, w - 40, 40), "<b>" + UIKit.Col(L.T("MODO FOTO"), UIKit.Accent) + "</b>   " +
                UIKit.Col(TouchControls.Active ? L.T("Arrastra para mirar · flechas para moverte")
                                               : L.T("WASD mover · ratón mirar · Espacio/C subir/bajar · Shift rápido · Q/R zoom · E foto · F1 ocultar textos · P/Esc salir"), Color.white), UIKit.Label);
            const float bs = 110f;
            if (GUI.Button(new Rect(w - bs - 30, h / 2 - bs / 2, bs, bs), L.T("<b>FOTO</b>"), UIKit.Button))
            { var g = GameManager.Instance; if (g != null) StartCoroutine(Capture(g)); }
            if (GUI.Button(new Rect(w - bs - 30, 30, bs, 60), L.T("Salir"), UIKit.Button))
            { var g = GameManager.Instance; if (g != null) Exit(g); }
            if (GUI.Button(new Rect(w - bs - 30, h / 2 + bs / 2 + 20, bs, 50), L.T("Zoom +"), UIKit.Button)) fov = Mathf.Max(15, fov - 8f);
            if (GUI.Button(new Rect(w - bs - 30, h / 2 + bs / 2 + 80, bs, 50), L.T("Zoom -"), UIKit.Button)) fov = Mathf.Min(90, fov + 8f);

            // volar en móvil
            holdMove = Vector2.zero; holdUp = 0;
            if (TouchControls.Active || Application.isMobilePlatform)
            {
                float b = 80, cx = 40 + b * 1.5f, cy = h - 60 - b * 1.5f;
                if (GUI.RepeatButton(new Rect(cx - b / 2, cy - b * 1.5f, b, b), "▲", UIKit.Button)) holdMove.y = 1;
                if (GUI.RepeatButton(new Rect(cx - b / 2, cy + b * 0.5f, b, b), "▼", UIKit.Button)) holdMove.y = -1;
                if (GUI.RepeatButton(new Rect(cx - b * 1.5f, cy - b / 2, b, b), "◄", UIKit.Button)) holdMove.x = -1;
                if (GUI.RepeatButton(new Rect(cx + b * 0.5f, cy - b / 2, b, b), "►", UIKit.Button)) holdMove.x = 1;
                if (GUI.RepeatButton(new Rect(cx + b * 2f, cy - b * 1.5f, b, b), L.T("Subir"), UIKit.Button)) holdUp = 1;
                if (GUI.RepeatButton(new Rect(cx + b * 2f, cy + b * 0.5f, b, b), L.T("Bajar"), UIKit.Button)) holdUp = -1;
                // mirar: arrastrar por la parte derecha de la pantalla
                var e = Event.current;
                // Dragging only starts on the right 60% of the screen, so touches on the left-hand
                // arrows don't turn the view.
                if (e.type == EventType.MouseDown && e.mousePosition.x > w * 0.4f) { dragging = true; lastDrag = e.mousePosition; }
                else if (e.type == EventType.MouseDrag && dragging)
                {
                    Vector2 d = e.mousePosition - lastDrag; lastDrag = e.mousePosition;
                    // Each pixel of drag turns 0.25 degrees. GUI y grows downward, so dragging
                    // down tilts the view down.
                    yaw += d.x * 0.25f; pitch += d.y * 0.25f;
                }
                else if (e.type == EventType.MouseUp) dragging = false;
            }
        }
        /// <summary>
        /// Drag state lives across OnGUI calls, between the press and the release.
        /// </summary>
        Vector2 lastDrag; bool dragging;
        /// <summary>
        /// Written by OnGUI and read by Update on the same object, and zeroed in Exit so no
        /// movement carries over.
        /// </summary>
        Vector2 holdMove; float holdUp;
    }
}
