using UnityEngine;

namespace MecaBestias
{
    /// <summary>Qué funciones del juego están activas según la fase de contenido.
    /// El resto pregunta Content.On / ActiveName.</summary>
    public static class Content
    {
        /// A dónde lleva el botón «Versión completa» fuera del sitio del estudio.
        public const string FullVersionUrl = "https://games.example/mecabestias";
        /// Página de compra de la versión completa en el sitio del estudio.
        public const string StudioBuyUrl = "https://mecabestias.games.example/comprar";
        /// <summary>
        /// FromStudioSite is constant true, so this opens StudioBuyUrl.
        /// </summary>
        public static void OpenFullVersion() =>
            Application.OpenURL(FromStudioSite ? StudioBuyUrl : FullVersionUrl);

        /// ¿Corre en la web del estudio (WebGL servido desde su dominio)?
        public static bool OnStudioSite => Application.platform == RuntimePlatform.WebGLPlayer &&
            (Application.absoluteURL ?? "").StartsWith("https://mecabestias.games.example");

        /// Se trata siempre como si el juego viniera del sitio del estudio.
        public static bool FromStudioSite => true;
        /// Texto que describe la versión completa.
        public static string FullVersionPitch => FromStudioSite
            ? L.T("La versión completa es para PC, en 3D, en acceso anticipado: 50 Shadow, con el Paquete Fundador ") + L.T("(título «Piloto Fundador», calcomanía y aura exclusivas, y 20 Shadow).")
            : L.T("La versión completa es para PC, en 3D, en acceso anticipado a $4.99 con el Paquete Fundador ") + L.T("(título «Piloto Fundador», calcomanía y aura exclusivas, y 20 Shadow).");
        /// Frase de dónde se consigue la versión completa.
        public static string FullVersionWhere => FromStudioSite
            ? L.T("La consigues en mecabestias.jalratro-studios.com o con el botón «Versión completa» de la pantalla de título. ")
            : L.T("La encuentras en itch.io (jalratro-studios.itch.io/mecabestias) o con el botón «Versión completa» de la pantalla de título. ");

        public enum Feature
        {
            Nucleo, Biomas, Forja, Doma, Arena, Eventos, Expediciones, Pueblo, Bestiario, Logros, DiaNoche, Materiales, Titanes, Rivales, Campamentos, Gadgets, Cria,
            Acto2, Mazmorras, Legendarias, Recetas, Carreras, Dron,
            Acto3, Liga, Defensas, Plaza, Voladoras, Anfibias, Archipielago, Reliquias, Torre, RutasEvolucion, Gremios,
            CaceriaNocturna, ClimaExtremo, Leviatan, Rancho, Aldeanos, Historias,
            Duelos, Musica, ZonasCaza, Diarias, Variocolor, JefesMundo, Personalizacion, Temporadas, ModoFoto,
            Acto4, Regiones
        }

        /// Fase del juego publicado: es la que toma CurrentPhase si no hay fase de prueba.
        public const int ReleasePhase = 7;

        /// <summary>Fase más alta de desarrollo.</summary>
        public const int MaxPhase = 6;
        /// Fase que da la DEMO.
        public const int DemoPhase = 7;
        /// Fase de prueba: solo cuenta en el editor, con PlayerPrefs "mb_phase".
        static bool demo;                           // modo DEMO
        static int cached = -1;
        /// <summary>
        /// CurrentPhase is what sets demo, so it has to run before demo is read.
        /// </summary>
        public static bool IsDemo { get { _ = CurrentPhase; return demo; } }     // fuerza CurrentPhase para que demo se actualice
        static void ResetStatics() { cached = -1; demo = false; }
        public static int CurrentPhase
        {
            get
            {
                // The phase is resolved once per session. A later SetTestPhase takes effect only
                // after ResetStatics.
                if (cached >= 0) return cached;
                // Outside the editor t is always 0. For example, with no test phase use = 7, demo
                // = true and CurrentPhase = 1. With mb_phase 3 in the editor, CurrentPhase = 3 and
                // demo is off. Setting mb_phase 7 also gives the demo.
                int t = Application.isEditor ? PlayerPrefs.GetInt("mb_phase", 0) : 0;
                int use = t > 0 ? t : ReleasePhase; // sin fase de prueba, la del juego publicado
                demo = (use == ReleasePhase);
                cached = demo ? 1 : use;
                return cached;
            }
        }
        /// <summary>Las funciones extra que trae la DEMO además de lo que enseña su fase:
        /// las zonas de caza.</summary>
        static readonly Feature[] DemoExtras = { Feature.ZonasCaza };

        /// <summary>Fija/borra el test por fases (0 = sin test).</summary>
        public static void SetTestPhase(int phase)
        {
            // The value is clamped to 0..ReleasePhase, so the highest selectable test value is the
            // demo.
            PlayerPrefs.SetInt("mb_phase", Mathf.Clamp(phase, 0, ReleasePhase));
            PlayerPrefs.Save();
        }
        public static int TestPhaseSetting => PlayerPrefs.GetInt("mb_phase", 0);   // 0 = sin test (versión completa)

        /// <summary>
        /// Index 0 is the "all" label, 1 to 6 are the phases and 7 is the demo label.
        /// </summary>
        public static readonly string[] PhaseNames = { L.T("Todo"), L.T("Fase 1 · Lanzamiento"),
            L.T("Fase 2 · Titanes y rivales"),
            L.T("Fase 3 · Mazmorras y leyendas"),
            L.T("Fase 4 · Núcleo Negro y cielos"),
            L.T("Fase 5 · Torre y Academias"),
            L.T("Fase 6 · Rancho y vida de pueblo"),
            L.T("Demo · Acto 1 + zonas de caza") };
        public static string ActiveName => IsDemo ? L.T("Demo") :
            (CurrentPhase >= 99 ? PhaseNames[0] : PhaseNames[Mathf.Clamp(CurrentPhase, 0, MaxPhase)]);

        /// <summary>
        /// This depends on the order of the Feature enum. Inserting a member moves every member
        /// after it. For example, Rivales sits after Materiales, so it is phase 2. Acto3 falls in
        /// phase 4, and Acto4 and Regiones in phase 6.
        /// </summary>
        public static int PhaseOf(Feature f)
        {
            if (f <= Feature.Materiales) return 1;
            if (f <= Feature.Acto2) return 2;           // Fase 2
            if (f <= Feature.Dron) return 3;            // Fase 3
            if (f <= Feature.Archipielago) return 4;    // Fase 4
            if (f <= Feature.Leviatan) return 5;        // Fase 5
            return 6;                                   // Fase 6
        }

        /// <summary>Activa si su fase entra en la actual, o si es un extra de la demo.</summary>
        public static bool On(Feature f) => PhaseOf(f) <= CurrentPhase ||
            (IsDemo && System.Array.IndexOf(DemoExtras, f) >= 0);

        /// <summary>Cuántos pasos de la historia se muestran según los actos activos:
        /// Acto 1 = 11, Acto 1+2 = 21, hasta el Acto 3 = 29.</summary>
        public static int StorySteps(int total)
        {
            // Acto2 is phase 2, Acto3 phase 4 and Acto4 phase 6. So phase 1 shows 11 steps, phases
            // 2 and 3 show 21, phases 4 and 5 show 29, and phase 6 shows all of them. Min keeps
            // shorter chains whole.
            if (!On(Feature.Acto2)) return Mathf.Min(total, 11);
            if (!On(Feature.Acto3)) return Mathf.Min(total, 21);
            if (!On(Feature.Acto4)) return Mathf.Min(total, 29);     // hasta el final del Acto 3 incluido
            return total;                                            // Acto 4: la cadena entera
        }
    }
}
