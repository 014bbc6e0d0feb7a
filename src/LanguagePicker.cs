using UnityEngine;

namespace MecaBestias
{
    /// <summary>Primer arranque: elige el idioma antes del menú. Sale resaltado el del sistema; un clic
    /// en cualquiera de los dos lo aplica y lo guarda (L.ChooseNow).</summary>
    public class LanguagePicker : MonoBehaviour
    {
        /// <summary>Forzar que salga aunque ya haya idioma guardado (la prueba de partida nueva).</summary>
        public static bool TestShow;
        /// <summary>El selector que está en pantalla, o null.</summary>
        public static LanguagePicker Current { get; private set; }
        /// <summary>true si las banderas salieron de Resources/Flags; si no, se pintan las de respaldo.</summary>
        public static bool OfficialFlags { get; private set; }

        public bool HighlightEnglish { get; private set; }
        public bool Done { get; private set; }

        Texture2D flagEs, flagEn;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { TestShow = false; Current = null; OfficialFlags = false; }

        public static bool ShouldShow() => TestShow || L.NeedsChoice;

        void Awake()
        {
            Current = this;
            HighlightEnglish = L.SystemEnglish;
            flagEs = Resources.Load<Texture2D>("Flags/es");
            flagEn = Resources.Load<Texture2D>("Flags/en");
            OfficialFlags = flagEs != null && flagEn != null;
        }

        void OnDestroy() { if (Current == this) Current = null; }

        public void Pick(bool english)
        {
            if (Done) return;
            L.ChooseNow(english);
            Done = true;
        }

        void OnGUI()
        {
            if (Done) return;
            UIKit.Begin();
            GUI.depth = -200;
            float W = UIKit.W, H = UIKit.H;
            UIKit.Fill(new Rect(0f, 0f, W, H), Color.black);
            // Aún no hay idioma: el encabezado va en los dos a la vez.
            GUI.Label(new Rect(0f, 200f, W, 60f), "<b>Elige tu idioma · Choose your language</b>", UIKit.Variant(UIKit.Title, TextAnchor.MiddleCenter));
            float bw = 420f, bh = 300f, gap = 80f, y = 330f;
            float x0 = (W - bw * 2f - gap) * 0.5f;
            if (Choice(new Rect(x0, y, bw, bh), "Español", flagEs, false, !HighlightEnglish)) Pick(false);
            if (Choice(new Rect(x0 + bw + gap, y, bw, bh), "English", flagEn, true, HighlightEnglish)) Pick(true);
        }

        // Una tarjeta: bandera encima y el nombre del idioma en su propio idioma.
        bool Choice(Rect r, string name, Texture2D flag, bool english, bool lit)
        {
            UIKit.Fill(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f), lit ? UIKit.Accent : new Color(0.2f, 0.24f, 0.3f));
            Rect f = new Rect(r.x + 30f, r.y + 30f, r.width - 60f, (r.width - 60f) * 0.5f);
            if (flag != null) UIKit.Image(f, flag, 2f, true);
            else if (english)
            {
                // Respaldo: franjas rojas y blancas con el cantón azul.
                for (int i = 0; i < 7; i++)
                    UIKit.Fill(new Rect(f.x, f.y + i * f.height / 7f, f.width, f.height / 7f), i % 2 == 0 ? new Color(0.7f, 0.1f, 0.15f) : Color.white);
                UIKit.Fill(new Rect(f.x, f.y, f.width * 0.4f, f.height * 4f / 7f), new Color(0.1f, 0.15f, 0.4f));
            }
            else
            {
                // Respaldo: rojo, amarillo y rojo.
                UIKit.Fill(f, new Color(0.75f, 0.1f, 0.1f));
                UIKit.Fill(new Rect(f.x, f.y + f.height * 0.25f, f.width, f.height * 0.5f), new Color(1f, 0.77f, 0f));
            }
            return GUI.Button(new Rect(r.x, r.yMax - 90f, r.width, 90f), "<b>" + name + "</b>", UIKit.Variant(UIKit.BigButton, TextAnchor.MiddleCenter));
        }
    }
}
