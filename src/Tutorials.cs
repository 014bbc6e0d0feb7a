/*
 * Shows a one-time tutorial card the first time the player reaches each part of the game, plus a
 * full guide that pauses play and is toggled with the Guide key. Update polls every 0.4 s of
 * unscaled time. A card appears only when Detect maps the game state to a page id, tutorials are
 * on, the id is unseen, a page exists and Calm finds no fight nearby. UpdateCard then decides when
 * the card goes away, and CloseCurrent adds its id to the profile's tutorialsSeen list and saves.
 * OnGUI draws either the card or the guide window, and OpenGuide and CloseGuide go through Pause,
 * which stores and restores time scale and cursor state.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Pequeño tutorial que se muestra solo la primera vez que el jugador llega a una parte
    /// del juego (mundo, hangar y sus secciones, mazmorras, arena, torre...). Es una tarjetita
    /// de texto con los primeros puntos de la página que se cierra sola a los 10 segundos o
    /// al tocarla. La de pelear montado se queda hasta que el jugador dispara.
    /// Con J se abre la Guía completa: pausa el juego, suelta el cursor, lista todas las
    /// páginas y tiene una casilla al pie para mostrar o no los tutoriales. J o «Cerrar» la
    /// cierran.
    /// </summary>
    public class Tutorials : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; while it is null the static accessors return their empty values: CurrentId
        /// null, CardAge -1, Showing and CardVisible false.
        /// </summary>
        public static Tutorials Instance { get; private set; }

        /// <summary>
        /// With Instance null, the static accessors report no card and no guide until the next
        /// Awake.
        /// </summary>
        static void ResetStatics() => Instance = null;   // borrón entre pruebas
        // ---------- Páginas ----------

        /// <summary>todas las páginas de la guía, en orden y por grupo.</summary>
        public static readonly List<Page> Pages = new()
        {
            new Page("primeros_pasos", L.T("Mundo"), L.T("Primeros pasos"),
                L.T("Eres piloto de bestias mecánicas: las domas, las equipas y peleas montado en ellas."),
                L.T("WASD para moverte, el ratón mueve la cámara, Shift para correr y Espacio para saltar."),
                L.T("F sube o baja de tu bestia. E sirve para hablar, usar el hangar y los tableros."),
                L.T("M abre el mapa, F1 muestra u oculta los controles y J abre esta Guía cuando quieras."),
                L.T("Sigue la misión que aparece en pantalla: te lleva por lo más importante del juego.")),

            new Page(UntilShot, L.T("Mundo"), L.T("Pelear montado"),
                L.T("Clic izquierdo dispara. 1 y 2 cambian entre el arma principal y la secundaria."),
                L.T("C da un golpe cuerpo a cuerpo (mantenlo para cargarlo). Ctrl hace un dash y el clic derecho bloquea: si bloqueas justo a tiempo, contraatacas."),
                L.T("Q, 3 y 4 son las habilidades de tu bestia (se eligen en el hangar → Mejorar → Talentos)."),
                L.T("Al llegar a sincronía 100 %, R lanza la sobrecarga con el golpe definitivo de su especie."),
                L.T("Tu bestia gana experiencia y sincronía peleando contigo. Si cae, la repara el hangar.")),

            new Page("domar", L.T("Mundo"), L.T("Domar bestias"),
                L.T("Debilita a una bestia salvaje y mantén T cerca de ella para domarla."),
                L.T("Mientras la domas no debes recibir daño: la barra muestra el avance y la probabilidad de éxito."),
                L.T("Las bestias domadas van a tu garaje: puedes desplegarlas, llevarlas en tu party o mejorarlas."),
                L.T("No todas se pueden domar: los jefes y algunas bestias especiales solo se derrotan.")),

            new Page("aparatos", L.T("Mundo"), L.T("Aparatos del piloto"),
                L.T("Z, X y V usan tus aparatos: Escáner, Trampa de doma y Torreta portátil."),
                L.T("Cada uno se recarga después de usarlo. Se compran y mejoran en el hangar → Pueblo.")),

            new Page("dron", L.T("Mundo"), L.T("Dron de apoyo"),
                L.T("El dron flota junto a tu bestia. B cambia su modo: Reparación, Ataque o Recolector."),
                L.T("Se compra y se sube de nivel en el hangar → Pueblo.")),

            new Page("zona_caza", L.T("Mundo"), L.T("Zonas de caza"),
                L.T("Las zonas de caza tienen bestias de un rango de niveles: el letrero dice cuáles."),
                L.T("Cazar ahí da experiencia y botín; algunas zonas tienen un Alfa más fuerte.")),

            new Page("duelo", L.T("Mundo"), L.T("Duelos"),
                L.T("Un piloto rival te reta a un duelo: es una pelea uno contra uno con tu bestia."),
                L.T("Gánalo para llevarte la recompensa. Si te alejas o caes, el duelo se pierde.")),

            new Page("carreras", L.T("Mundo"), L.T("Carreras"),
                L.T("Pasa por todos los aros del recorrido lo más rápido que puedas."),
                L.T("Shift da turbo. Mejores tiempos dan mejores premios.")),

            new Page("rancho", L.T("Mundo"), L.T("Rancho"),
                L.T("Aquí cuidas a las bestias que no llevas contigo: descansan y pueden criar."),
                L.T("Habla con el cuidador para ver lo que puedes hacer.")),

            new Page("campamento", L.T("Mundo"), L.T("Campamentos"),
                L.T("Los campamentos tienen su propia gente: puedes comerciar, hacer encargos y ganar su confianza."),
                L.T("Con más reputación consigues mejores precios y cosas nuevas.")),

            new Page("aldeanos", L.T("Mundo"), L.T("Gente del pueblo"),
                L.T("La gente del pueblo te da encargos, consejos y algunas mejoras."),
                L.T("Habla con todos: cada uno ayuda con algo distinto.")),

            new Page("hangar", L.T("Hangar"), L.T("El hangar"),
                L.T("Aquí preparas todo: tus bestias, su equipo, tu piloto y el pueblo."),
                L.T("Usa el menú de la izquierda para cambiar de sección. Cada sección tiene su propia página en esta Guía."),
                L.T("Al pasar por el hangar se recargan los kits del piloto. Esc lo cierra.")),

            new Page("h_Garaje y party", L.T("Hangar"), L.T("Garaje y party"),
                L.T("Todas tus bestias. Elige cuál despliegas y cuáles van contigo en la party como compañeras."),
                L.T("Las compañeras pelean a tu lado; G les da órdenes y H lanza un ataque combinado cuando las dos están al 100 %."),
                L.T("Aquí también se reparan las bestias que cayeron.")),

            new Page("h_Equipo", L.T("Hangar"), L.T("Equipo"),
                L.T("Pon armas, armaduras y piezas a tu bestia. Cada una cambia su fuerza, defensa, velocidad o energía."),
                L.T("Cuida el peso: si pasas la capacidad de tu bestia, se vuelve más lenta.")),

            new Page("h_Mejorar", L.T("Hangar"), L.T("Mejorar"),
                L.T("Núcleo: purificarlo sube el nivel máximo de tu bestia."),
                L.T("Talentos y habilidades: reparte los puntos que gana al subir de nivel y elige sus habilidades de Q, 3 y 4."),
                L.T("Despertar Ω: cuando cumpla los requisitos, prepara su prueba aquí.")),

            new Page("h_Forja", L.T("Hangar"), L.T("Forja"),
                L.T("Crea y mejora piezas con chatarra, fragmentos y materiales de los biomas."),
                L.T("Las piezas tienen rarezas: cuanto más rara, mejores valores.")),

            new Page("h_Concesionario", L.T("Hangar"), L.T("Concesionario"),
                L.T("Compra bestias nuevas con créditos. Comprar varias de la misma especie cuesta más cada vez.")),

            new Page("h_Comandante", L.T("Hangar"), L.T("Comandante"),
                L.T("Elige la especialidad de tu piloto y gana bonos con su árbol de mejoras."),
                L.T("Cada especialidad ayuda de forma distinta: doma, reparación, exploración o combate.")),

            new Page("h_Rango y academias", L.T("Hangar"), L.T("Rango y academias"),
                L.T("Sube de rango militar con tus actividades y aprobando sus exámenes."),
                L.T("Las academias dan tareas y recompensas según tu estilo de juego.")),

            new Page("h_Pueblo", L.T("Hangar"), L.T("Pueblo"),
                L.T("Mejoras para el pueblo y para ti: más espacio en el garaje, aparatos del piloto y el dron.")),

            new Page("h_Misiones diarias", L.T("Hangar"), L.T("Misiones diarias"),
                L.T("Encargos que cambian cada día. Complétalos para ganar premios extra.")),

            new Page("h_Arena y liga", L.T("Hangar"), L.T("Arena y liga"),
                L.T("Mira tu lugar en la liga y los premios. Ganar en la Arena, mazmorras y la Torre suma puntos.")),

            new Page("h_Registro", L.T("Hangar"), L.T("Registro"),
                L.T("El bestiario con las especies que conoces, tus logros y tus récords.")),

            new Page("h_Tienda Shadow", L.T("Hangar"), L.T("Tienda Shadow"),
                L.T("Cosas cosméticas y extras que se compran con Shadow, la moneda de JalraTro Studios.")),

            new Page("mazmorra", L.T("Lugares"), L.T("Mazmorras"),
                L.T("Entra con tu bestia y tu party. Tu objetivo sale en pantalla: cúmplelo para llegar al cofre."),
                L.T("Las dificultades más altas dan mejor botín. Al terminar, sal por el portal."),
                L.T("Si tu bestia cae, sales de la mazmorra.")),

            new Page("criptas", L.T("Lugares"), L.T("Criptas del Templo Ámbar"),
                L.T("Una mazmorra de varios pisos. Tu objetivo sale en pantalla."),
                L.T("Explora con calma y lee lo que encuentres.")),

            new Page("madriguera", L.T("Lugares"), L.T("La Madriguera"),
                L.T("Una mazmorra grande con varias zonas. Tu objetivo sale en pantalla."),
                L.T("Explora y habla con quien encuentres.")),

            new Page("examen", L.T("Lugares"), L.T("Examen de rango"),
                L.T("Una prueba para subir de rango. Las reglas del examen salen al entrar: cúmplelas para aprobar.")),

            new Page("arena", L.T("Lugares"), L.T("Arena"),
                L.T("Peleas por oleadas contra otras bestias. Aguanta lo más que puedas."),
                L.T("Da créditos y puntos de liga.")),

            new Page("torre", L.T("Lugares"), L.T("Torre del Eco"),
                L.T("Sube piso por piso: cada piso es una oleada y cada 10 hay un jefe."),
                L.T("Entre pisos eliges subir (plataforma verde) o salir con lo ganado (morada)."),
                L.T("Al pasar un jefe guardas un punto de control para la siguiente vez.")),

            new Page("despertar", L.T("Lugares"), L.T("Prueba del Despertar"),
                L.T("Tu bestia pelea SOLA contra su Eco: sin compañeras, aparatos, dron ni kits; sí con su equipo."),
                L.T("Clásica: derrótalo. Furia: gánale antes de que acabe el tiempo. Titán: aguanta hasta el final."),
                L.T("Si ganas, despierta su forma Ω. Si pierdes, su sincronía baja y pierde parte del vínculo.")),

            new Page("archipielago", L.T("Lugares"), L.T("Archipiélago Celeste"),
                L.T("Islas en el cielo unidas por puentes. Explóralas con tu bestia."),
                L.T("Para volver al mundo, usa el portal de salida.")),
        };

        /// <summary>
        /// One entry of the guide. id is what Detect returns and what tutorialsSeen stores, group
        /// is the heading it goes under, and lines are its bullet points.
        /// </summary>
        public class Page
        {
            public string id, group, title;
            /// <summary>
            /// The card shows at most the first CardLines of these, and the guide shows all of
            /// them; a page built with no lines gets an empty body.
            /// </summary>
            public string[] lines;
            public Page(string id, string group, string title, params string[] lines)
            {
                this.id = id; this.group = group; this.title = title; this.lines = lines;
            }
        }

        /// <summary>cuánto rato se queda la tarjeta: 10 segundos y se va sola.</summary>
        public const float CardSeconds = 10f;

        /// <summary>la tarjeta muestra como mucho estas líneas; el resto está en la guía.</summary>
        const int CardLines = 3;

        /// <summary>id de la página que solo se da por vista al disparar montado,
        /// no al pasar el tiempo de la tarjeta.</summary>
        const string UntilShot = "pilotar";

        // ---------- Estado ----------

        Page current;          // página de la tarjeta que se ve ahora, o null
        /// <summary>
        /// While true, Update only handles the Guide key and the cursor, and OnGUI draws the guide
        /// instead of the card.
        /// </summary>
        bool guideOpen;        // la guía completa está abierta
        /// <summary>
        /// Whether Pause has applied its changes; it guards against saving the paused values over
        /// the real ones.
        /// </summary>
        bool paused;
        /// <summary>
        /// Time scale, cursor lock and cursor visibility from before the guide opened, restored by
        /// Pause(false).
        /// </summary>
        float prevScale = 1f;
        /// <summary>
        /// Index into Pages of the page shown in the guide, kept between openings.
        /// </summary>
        int guideSel;
        Vector2 listScroll, textScroll;
        CursorLockMode prevLock;
        bool prevVisible;

        /// <summary>
        /// Starts at 0, so the first allowed frame checks at once.
        /// </summary>
        float checkT;          // cada cuánto mira si toca tarjeta nueva
        float cardAge;         // cuánto lleva en pantalla la tarjeta actual
        /// <summary>momento (tiempo sin escala) en que apareció la tarjeta actual.</summary>
        float cardShownAt;

        /// <summary>
        /// Static so CardVisible can read it without an instance; the -10 start makes CardVisible
        /// false before any card is drawn.
        /// </summary>
        static Rect cardRect;        // caja que ocupó la tarjeta el último frame
        static int cardFrame = -10;

        /// <summary>
        /// Built on the first draw from UIKit.Small with wrapping and rich text, then reused.
        /// </summary>
        GUIStyle cardText;
        /// <summary>
        /// Shared buffer, emptied by setting Length to 0 before each card body is built.
        /// </summary>
        static readonly StringBuilder cardSb = new();

        // ---------- API ----------

        /// <summary>id de la página de la tarjeta que se ve, o null si no hay.</summary>
        public static string CurrentId => Instance != null && Instance.current != null ? Instance.current.id : null;

        /// <summary>cierra lo que haya abierto: la tarjeta, o la guía y su pausa.</summary>
        public void CloseForTest()
        {
            // Closing the card marks it seen and saves; the guide is only closed when no card is
            // up.
            if (current != null) CloseCurrent(false);
            else if (guideOpen) CloseGuide();
        }

        /// <summary>cuánto lleva en pantalla la tarjeta, o -1 si no se ve.</summary>
        public static float CardAge => Instance != null && Instance.current != null ? Instance.cardAge : -1f;

        /// <summary>
        /// True only for the full guide, not for the card.
        /// </summary>
        public static bool Showing => Instance != null && Instance.guideOpen;

        /// <summary>
        /// The last component to run Awake becomes the instance.
        /// </summary>
        void Awake() => Instance = this;

        /// <summary>solo cuando hay mundo donde mirar, y nunca con la guía de vídeo puesta.</summary>
        static bool Allowed(GameManager gm) =>
            gm != null && gm.Profile != null && !gm.InTitle && !Application.isBatchMode
                && !VideoTour.On && !OptionsUI.IsOpen;

        /// <summary>la página con ese id, o null.</summary>
        public static Page Find(string id) => Pages.Find(p => p.id == id);
        /// <summary>
        /// A null list counts as nothing seen.
        /// </summary>
        static bool Seen(PlayerProfile p, string id) => p.tutorialsSeen != null && p.tutorialsSeen.Contains(id);

        void Update()
        {
            GameManager gm = GameManager.Instance;
            // With no profile, on the title screen, in batch mode, during the video tour or with
            // options open, nothing here runs, not even the Guide key.
            if (!Allowed(gm)) return;

            if (GInput.Down(GKey.Guide))
            {
                // Opening jumps to the page of the card on screen, if there is one, so the card's
                // full text is one key away.
                if (guideOpen) CloseGuide(); else OpenGuide(current != null ? current.id : null);
                // Returning keeps the same frame from also running card logic.
                return;
            }

            if (guideOpen)
            {
                // Sin controles táctiles, el ratón queda suelto y visible mientras se lee la guía.
                if (!TouchControls.Active &&
                    (Cursor.lockState != CursorLockMode.None || !Cursor.visible))
                { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
                return;   // la tarjeta no aparece mientras se lee la guía
            }

            // While a card is up, no new card is looked for.
            if (current != null) { UpdateCard(gm); return; }

            // Unscaled time, so the countdown also runs when timeScale is 0.
            checkT -= Time.unscaledDeltaTime;
            if (checkT > 0f) return;
            checkT = 0.4f;

            PlayerProfile p = gm.Profile;
            // This stops new cards only; the Guide key above still works with tutorials off.
            if (p.tutorialsOff) return;
            string id = Detect(gm);
            // Find also rejects ids with no page, such as "h_" plus a hangar section name that has
            // no entry.
            if (id == null || Seen(p, id) || Find(id) == null) return;
            // Calm goes last so it only runs when there is a candidate; if it fails, the same id
            // is tried again 0.4 s later.
            if (!Calm(gm)) return;

            Show(Find(id));
        }

        /// <summary>cuenta hacia atrás de la tarjeta: 10 segundos y se va.</summary>
        void UpdateCard(GameManager gm)
        {
            // Counted in unscaled time, so a hangar pause does not stop the 10 s.
            cardAge += Time.unscaledDeltaTime;

            // The page's group is compared with the same translated "Hangar" label used to build
            // the hangar pages.
            bool hangar = current.group == L.T("Hangar");
            // Dismounting or opening the hangar drops this card without marking it seen, so Detect
            // offers it again the next time the player pilots.
            if (current.id == UntilShot)
            {
                // Solo se da por vista al disparar montado.
                if (!gm.Piloting || gm.HangarOpen) { current = null; return; }
                // cardShownAt is set in Show, so a shot fired before the card appeared does not
                // close it.
                if (BeastController.LastPilotShot > cardShownAt) CloseCurrent(false);
            }
            else if (hangar != gm.HangarOpen)
            {
                // Si se abre el hangar antes de 5 s, la página del mundo no se da por vista.
                if (!hangar && cardAge < 5f) { current = null; return; }
                // Any other mismatch marks it seen. Example: a world card at 3 s when the hangar
                // opens is dropped and can return, but at 7 s it counts as seen. A hangar card
                // whose hangar closed is always marked seen.
                CloseCurrent(false);
            }
            else if (cardAge >= CardSeconds)
            {
                // Switching hangar sections keeps the same card up, because the group still
                // matches. The next section's card only comes after this one closes.
                CloseCurrent(false);
            }
        }

        /// <summary>no se abre encima de un combate: ni con algo encima ni tras salirse de uno.</summary>
        static bool Calm(GameManager gm)
        {
            // With the hangar or a dialog open, the combat checks are skipped.
            if (gm.HangarOpen || gm.DialogOpen) return true;
            // Scaled game time, compared with the hurt and shot timestamps below.
            float t = Time.time;
            // Not calm for 6 s after the deployed beast was last hurt.
            if (gm.Deployed != null && t - gm.Deployed.LastHurtTime < 6f) return false;
            // Not calm for 4 s after the player's last shot.
            if (t - BeastController.LastPlayerShot < 4f) return false;
            if (gm.Spawner == null) return true;
            Vector3 p = gm.PlayerPosition;
            // Any living wild beast within 25 m blocks the card; squared distances are compared.
            // Example: a beast at 20 m gives 400 < 625, so not calm.
            foreach (BeastController b in gm.Spawner.All())
                if (b != null && b.team == Team.Wild && b.IsAlive
                    && (b.transform.position - p).sqrMagnitude < 25f * 25f) return false;   // 25 m
            return true;
        }

        /// <summary>qué página toca ahora mismo según dónde está el jugador.</summary>
        static string Detect(GameManager gm)
        {
            // The checks run in order and the first match wins, so a case placed earlier hides the
            // ones after it.
            PlayerProfile p = gm.Profile;

            // With a dialog open, only the ranch, camp and villager pages can come up; any other
            // dialog gives no page.
            if (gm.DialogOpen)
            {
                if (gm.Ranch != null && gm.Ranch.IsOpen) return "rancho";
                if (gm.Camps != null && gm.Camps.IsOpen) return "campamento";
                if (gm.Villagers != null && gm.Villagers.IsOpen) return "aldeanos";
                return null;
            }

            if (gm.HangarOpen)
            {
                // The general hangar page comes first. After it is seen, the id is "h_" plus
                // HangarUI.CurrentNavName, which matches only when a page id has exactly that
                // text, such as "h_Forja".
                if (!Seen(p, "hangar")) return "hangar";
                string tab = HangarUI.CurrentNavName;
                return tab != null ? "h_" + tab : null;
            }

            // Inside the tower, the trial flag chooses between the Awakening trial page and the
            // tower page.
            if (gm.InTower) return gm.Tower.InTrial ? "despertar" : "torre";
            if (gm.InSky) return "archipielago";

            if (gm.InDungeon)
            {
                // An exam takes priority over the dungeon's index.
                if (gm.Dungeon.Exam != null) return "examen";
                if (gm.Dungeon.Index == DungeonSystem.CryptIndex) return "criptas";
                if (gm.Dungeon.Index == DungeonSystem.CavernIndex) return "madriguera";
                return "mazmorra";
            }

            if (gm.Arena != null && gm.Arena.Active) return "arena";

            if (gm.Races != null && gm.Races.Active) return "carreras";
            if (DuelSystem.DuelActive) return "duelo";

            // In the open world, first steps comes before everything else; while it is unseen,
            // nothing below is offered.
            if (!Seen(p, "primeros_pasos")) return "primeros_pasos";
            if (gm.Piloting && !Seen(p, UntilShot)) return UntilShot;
            // Ids here without a Seen check are still returned once seen, and Update then shows
            // nothing. Example: a seen "domar" with a tame target set keeps "zona_caza" from being
            // offered at that moment.
            if (gm.TameTarget != null) return "domar";
            if (HuntZones.Instance != null && HuntZones.Instance.Current != null) return "zona_caza";
            if (gm.Piloting && GadgetSystem.AnyOwned(p) && !Seen(p, "aparatos")) return "aparatos";
            if (gm.Piloting && DroneSystem.Level(p) > 0) return "dron";

            return null;
        }

        // ---------- Tarjeta ----------

        void Show(Page pg)
        {
            // Age restarts and the unscaled shown time is recorded for the shot check in
            // UpdateCard.
            current = pg;
            cardAge = 0f;
            cardShownAt = Time.unscaledTime;
            Sfx.Play2D(Sfx.Click, 0.5f);
        }

        void MarkSeen(Page pg)
        {
            // With no GameManager or profile, nothing is recorded.
            PlayerProfile p = GameManager.Instance != null ? GameManager.Instance.Profile : null;
            if (p == null || pg == null) return;
            // The list is created on first use.
            p.tutorialsSeen ??= new List<string>();
            // Each id is stored once.
            if (!p.tutorialsSeen.Contains(pg.id)) p.tutorialsSeen.Add(pg.id);
        }

        void CloseCurrent(bool skipAll)
        {
            // current is passed before it is cleared; a null current is ignored by MarkSeen.
            MarkSeen(current);
            current = null;

            GameManager gm = GameManager.Instance;
            // skipAll also turns off all future cards.
            if (skipAll && gm != null && gm.Profile != null) gm.Profile.tutorialsOff = true;
            // Saves whenever a GameManager exists, so the seen mark persists.
            if (gm != null) gm.Save();
        }

        // ---------- Guía ----------

        public void OpenGuide(string id)
        {
            // Opening the guide counts as reading the card, except for the piloting card. That
            // card stays set and resumes its shot check when the guide closes.
            if (current != null && current.id != UntilShot) { MarkSeen(current); current = null; }   // se va por ella

            guideOpen = true;
            // A null or unknown id keeps the last selection, clamped into range.
            int idx = id != null ? Pages.FindIndex(p => p.id == id) : -1;
            guideSel = idx >= 0 ? idx : Mathf.Clamp(guideSel, 0, Pages.Count - 1);
            Pause(true);
        }

        void CloseGuide()
        {
            // The card is not cleared here, so a kept piloting card comes back on screen.
            guideOpen = false;
            Pause(false);
            GameManager gm = GameManager.Instance;
            // Saves the seen marks and any change to the tutorials toggle made in the guide.
            if (gm != null) gm.Save();
        }

        void Pause(bool on)
        {
            // Without this guard, a second Pause(true) would store the already zero time scale and
            // the unlocked cursor as the values to restore.
            if (on == paused) return;
            paused = on;

            if (on)
            {
                prevScale = Time.timeScale;
                Time.timeScale = 0f;
                prevLock = Cursor.lockState;
                prevVisible = Cursor.visible;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                // A stored scale of 0 or less restores to 1, so closing the guide does not leave
                // time stopped.
                Time.timeScale = prevScale <= 0f ? 1f : prevScale;
                Cursor.lockState = prevLock;
                Cursor.visible = prevVisible;
            }
        }

        // ---------- Dibujo ----------

        void OnGUI()
        {
            // Nothing to draw without a card or the guide.
            if (current == null && !guideOpen) return;

            GameManager gm = GameManager.Instance;

            if (!guideOpen)
            {
                // Foto de portada o limpieza de grabación: no se tapa el encuadre con la tarjeta.
                if (PhotoMode.Active || VideoTour.NoHud || OptionsUI.IsOpen) return;
                if (gm != null && gm.ShowMap) return;   // con el mapa abierto no se muestra
            }

            UIKit.Begin();
            float W = UIKit.W, H = UIKit.H;

            if (guideOpen)
            {
                // A lower depth draws on top, so the guide at -50 covers GUI drawn at the card's
                // -10.
                GUI.depth = -50;
                // Dims the whole screen behind the window.
                UIKit.Fill(new Rect(0, 0, W, H), new Color(0f, 0f, 0f, 0.55f));
                DrawGuide(W, H);
                return;
            }

            GUI.depth = -10;
            DrawCard(W, H);
        }

        /// <summary>si la tarjeta se ve ahora mismo, y dónde está.</summary>
        public static bool CardVisible(out Rect r)
        {
            // r always gets the last drawn box, even when the result is false.
            r = cardRect;
            // True only if the card was drawn within the last 2 frames, so a card hidden by the
            // map or photo mode reports as not visible.
            return Instance != null && Instance.current != null && !Instance.guideOpen
                && Time.frameCount - cardFrame <= 2;
        }

        void DrawCard(float W, float H)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null) return;

            cardText ??= new GUIStyle(UIKit.Small) { wordWrap = true, richText = true };

            // Builds up to CardLines bullets joined by newlines, without a trailing newline.
            cardSb.Length = 0;
            for (int i = 0; i < current.lines.Length && i < CardLines; i++)
                cardSb.Append(i > 0 ? "\n" : "").Append("•  ").Append(current.lines[i]);
            string body = cardSb.ToString();

            bool until = current.id == UntilShot;   // se cierra al disparar, no a los 10 s

            const float tw = 460f, pad = 14f;
            // Height of the wrapped body at the inner width: 460 - 2 × 14 = 432.
            float bodyH = cardText.CalcHeight(UIKit.TempContent(body), tw - 2 * pad);
            // 64 for the header and title, plus the body, plus 34 for the hint line. Example:
            // bodyH 60 gives th 158.
            float th = 64f + bodyH + 34f;

            // 20 px from the right edge. With the controls help shown outside the hangar, it moves
            // 400 + 16 px further left.
            float x = W - tw - 20f;
            if (gm.ShowHelp && !gm.HangarOpen) x = W - 400f - tw - 16f;          // deja su sitio a los controles
            // In the hangar it sits above the bottom strip. Example: H 1080 and th 158 give y =
            // 1080 - 26 - 74 - 158 - 12 = 810. Outside the hangar it is fixed at 170.
            float y = gm.HangarOpen ? H - 26f - 74f - th - 12f : 170f;

            Rect r = new(x, y, tw, th);
            // Records the box and the frame for CardVisible.
            cardRect = r; cardFrame = Time.frameCount;

            UIKit.Fill(r, new Color(0.03f, 0.04f, 0.07f, 0.9f));
            UIKit.Fill(new Rect(r.x, r.y, 4f, r.height), UIKit.Accent);

            GUI.Label(new Rect(r.x + pad, r.y + 8, tw - 2 * pad, 24), UIKit.Col(L.T("TUTORIAL · ") + current.group.ToUpper(), UIKit.Muted), UIKit.Small);
            GUI.Label(new Rect(r.x + pad, r.y + 30, tw - 2 * pad, 32), $"<b>{current.title}</b>", UIKit.Label);
            GUI.Label(new Rect(r.x + pad, r.y + 64, tw - 2 * pad, bodyH), body, cardText);
            string hint = until
                ? L.T("Dispara con clic izquierdo para seguir  ·  Guía (J)")
                : L.T("Más en la Guía (J)");
            GUI.Label(new Rect(r.x + pad, r.yMax - 30, tw - 2 * pad, 24f), UIKit.Col(hint, UIKit.Muted), UIKit.Small);

            // A bar along the bottom shrinks from full width to zero over CardSeconds. Example: at
            // 5 s it is (460 - 4) × 0.5 = 228 px wide. The piloting card has no bar.
            if (!until)
                UIKit.Fill(new Rect(r.x + 4f, r.yMax - 3f, (tw - 4f) * Mathf.Clamp01(1f - cardAge / CardSeconds), 3f),
                           new Color(UIKit.Accent.r, UIKit.Accent.g, UIKit.Accent.b, 0.7f));

            Event e = Event.current;
            // A click counts only with the cursor visible, and only on cards that time out. Using
            // the event stops the same click from reaching other GUI.
            if (!until && Cursor.visible && e.type == EventType.MouseDown && r.Contains(e.mousePosition))
            { CloseCurrent(false); e.Use(); }
        }

        void DrawGuide(float W, float H)
        {
            // Up to 1100 × 640, keeping 20 px free on each side, and centred.
            float w = Mathf.Min(1100f, W - 40f);
            float h = Mathf.Min(640f, H - 40f);
            Rect win = new((W - w) * 0.5f, (H - h) * 0.5f, w, h);

            // The modal window blocks input to other GUI windows while it is open.
            GUI.ModalWindow(7102, win, id =>
            {
                GUI.Label(new Rect(24f, 16f, w - 48f, 40f), L.T("<b>Guía de MecaBestias</b>"), UIKit.Big);

                // lista de páginas
                const float leftW = 300f, rowH = 30f;
                Rect list = new(24f, 64f, leftW, h - 140f);
                float total = 0f;
                string lastGroup = null;
                // First pass sizes the scroll content at 30 per row plus 26 per group heading, the
                // same steps as the drawing loop. A heading is added whenever the group changes,
                // so pages of one group must stay adjacent.
                foreach (Page p in Pages)
                { total += rowH; if (p.group != lastGroup) { total += 26f; lastGroup = p.group; } }

                listScroll = GUI.BeginScrollView(list, listScroll, new Rect(0, 0, list.width - 18f, total));
                float ly = 0f; lastGroup = null;
                for (int i = 0; i < Pages.Count; i++)
                {
                    var p = Pages[i];
                    if (p.group != lastGroup)
                    {
                        GUI.Label(new Rect(4, ly + 2, 260, 24), UIKit.Col(p.group.ToUpper(), UIKit.Accent), UIKit.Small);
                        ly += 26f; lastGroup = p.group;
                    }
                    // The selected page is drawn in bold.
                    if (GUI.Button(new Rect(0, ly, list.width - 22f, rowH - 4f), i == guideSel ? $"<b>{p.title}</b>" : p.title, UIKit.Button))
                    { guideSel = i; textScroll = Vector2.zero; }
                    ly += rowH;
                }
                GUI.EndScrollView();

                // texto de la página elegida
                Page pg = Pages[Mathf.Clamp(guideSel, 0, Pages.Count - 1)];
                Rect txt = new(350f, 64f, w - 374f, h - 140f);
                GUI.Label(new Rect(txt.x, txt.y, txt.width, 40), $"<b>{pg.title}</b>", UIKit.Big);
                // The full text of the page, with every line.
                GUI.Label(new Rect(txt.x, txt.y + 50f, txt.width, txt.height - 50f), Body(pg), UIKit.Label);

                // si se muestran o no los tutoriales al entrar por primera vez a cada sección
                PlayerProfile prof = GameManager.Instance != null ? GameManager.Instance.Profile : null;
                if (prof != null)
                {
                    bool show = !prof.tutorialsOff;
                    bool now = GUI.Toggle(new Rect(24f, h - 58f, 460f, 32f), show,
                        L.T("  Mostrar el tutorial al entrar por primera vez a cada sección"), UIKit.Label);
                    // tutorialsOff is only written when the toggle changes; it is saved when the
                    // guide closes.
                    if (now != show) prof.tutorialsOff = !now;
                }

                // Same path as the Guide key: unpauses and saves.
                if (GUI.Button(new Rect(w - 224f, h - 64f, 200f, 44f), L.T("<b>Cerrar</b>"), UIKit.BigButton))
                    CloseGuide();
            }, GUIContent.none, UIKit.Panel);
        }

        static string Body(Page pg)
        {
            var sb = new StringBuilder();
            // Every line becomes a bullet, with a blank line between bullets.
            foreach (string l in pg.lines) sb.Append("•  ").Append(l).Append("\n\n");
            return sb.ToString();
        }

        /// <summary>abre la guía en esa página sin pausar el juego; para pruebas.</summary>
        public void DebugShow(string id)
        {
            // Drops the card without marking it seen.
            current = null;
            int idx = id != null ? Pages.FindIndex(p => p.id == id) : -1;
            // Opens the guide only for a known id, without Pause, so time scale and cursor stay as
            // they are. A null or unknown id sets guideOpen false and leaves guideSel unchanged.
            guideOpen = idx >= 0;
            if (idx >= 0) guideSel = idx;
        }
    }
}
