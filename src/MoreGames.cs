/*
 * Draws a full-screen overlay that lists the studio's other games, one row per entry. Each row has
 * a button that saves the current run and opens that game's web page with the query string
 * appended. The static IsOpen flag is the only state. The options panel sets it and calls Draw on
 * every GUI pass, and Draw returns at once while the flag is false. Volver, Escape, or closing the
 * options panel clears it.
 */
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Escaparate de los otros juegos del estudio. Cada enlace lleva el flag ?src=mecabestias.</summary>
    public static class MoreGames
    {
        public static bool IsOpen;

        private const string Tag = "?src=mecabestias&campana=cruce";
        private const string StudioUrl = "https://jalratro.example/?src=mecabestias&campana=cruce";

        /// <summary>
        /// Names, Desc, Urls and Tint are parallel arrays read by the same index. Draw loops over
        /// Names.Length, so each of the other three needs at least as many entries. The L.T calls
        /// run once, when the static fields are initialized.
        /// </summary>
        private static readonly string[] Names =
        {
            L.T("Mutantes del Wasteland"), L.T("Bloquevilla"), L.T("Noche de Leyendas"),
            L.T("Piñatazo"), L.T("¡Ahí No!"),
        };
        private static readonly string[] Desc =
        {
            L.T("Defiende el muro con mutantes que evolucionan"),
            L.T("Acertijos de bloques y arma tu pueblo"),
            L.T("Sobrevive a las hordas de leyendas mexicanas"),
            L.T("Juego arcade del estudio"),
            L.T("Juego arcade del estudio"),
        };
        private static readonly string[] Urls =
        {
            "https://mutantes.jalratro.example/",
            "https://bloquevilla.jalratro.example/",
            "https://leyendas.jalratro.example/",
            "https://pinatazo.jalratro.example/",
            "https://ahino.jalratro.example/",
        };
        private static readonly Color[] Tint =
        {
            new Color(0.45f, 0.75f, 0.30f), new Color(0.30f, 0.70f, 1.00f),
            new Color(0.75f, 0.45f, 1.00f), new Color(1.00f, 0.50f, 0.75f), new Color(1.00f, 0.75f, 0.25f),
        };

        /// <summary>
        /// Saves only when a GameManager exists and a run is in progress (not the title screen),
        /// then hands the URL to the platform. The run is saved before the page opens.
        /// </summary>
        private static void Go(string url)
        {
            GameManager gm = GameManager.Instance;
            // Guardar antes de salir: mientras juegas otro, la partida de MecaBestias
            // tiene que quedar donde la dejaste.
            if (gm != null && !gm.InTitle) gm.Save();
            Application.OpenURL(url);
        }

        public static void Draw()
        {
            if (!IsOpen) return;
            GUI.depth = -50;
            float W = UIKit.W, H = UIKit.H;
            UIKit.Fill(new Rect(0, 0, W, H), new Color(0, 0, 0, 0.8f));

            // The panel is a fixed 1000×900 box centred in UIKit's W×H space. Layout trace: the
            // header ends at r.y+140, and five rows of 100 plus a 12 gap end at r.y+700. The
            // bottom buttons then span r.y+710 to r.y+766, inside the 900 height.
            const float W0 = 1000f;
            float rh = 100f;
            float h = 900f;
            Rect r = new Rect((W - W0) / 2f, (H - h) / 2f, W0, h);
            GUI.Box(r, GUIContent.none, UIKit.Panel);
            UIKit.Fill(new Rect(r.x, r.y, r.width, 4), UIKit.Accent);
            float x = r.x + 50f, y = r.y + 34f, w = r.width - 100f;

            GUI.Label(new Rect(x, y, w, 50), L.T("MÁS JUEGOS DE JALRATRO"), UIKit.Title); y += 56f;
            GUI.Label(new Rect(x, y, w, 30), UIKit.Col(L.T("Gratis en tu navegador. Una sola cuenta y la misma Shadow en todos."), UIKit.Muted),
                UIKit.Label); y += 50f;

            for (int i = 0; i < Names.Length; i++)
            {
                Rect row = new Rect(x, y, w, rh);
                UIKit.Fill(row, new Color(1, 1, 1, 0.05f));
                UIKit.Fill(new Rect(row.x, row.y, 6, row.height), Tint[i]);
                GUI.Label(new Rect(row.x + 28f, row.y + 14f, w - 300f, 40f), "<b>" + UIKit.Col(Names[i], Tint[i]) + "</b>", UIKit.Big);
                GUI.Label(new Rect(row.x + 28f, row.y + 56f, w - 300f, 30f), Desc[i], UIKit.Small);
                // Every game button appends Tag to its own URL; the studio button below uses
                // StudioUrl, which already carries the same query.
                if (GUI.Button(new Rect(row.xMax - 230f, row.y + 24f, 200f, 52f), L.T("<b>Jugar</b>"), UIKit.Button))
                    Go(Urls[i] + Tag);
                y += rh + 12f;
            }

            y += 10f;
            if (GUI.Button(new Rect(x, y, 440f, 56f), L.T("Ver todos en JalraTro Studios"), UIKit.Button)) Go(StudioUrl);
            // Volver only clears IsOpen; the options panel underneath stays open.
            if (GUI.Button(new Rect(r.xMax - 50f - 220f, y, 220f, 56f), L.T("<b>Volver</b>"), UIKit.Button)) IsOpen = false;

            Event e = Event.current;
            // Escape closes only this overlay. e.Use() marks the key event as consumed, so later
            // handlers in the same pass see it as used.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { IsOpen = false; e.Use(); }
        }
    }
}
