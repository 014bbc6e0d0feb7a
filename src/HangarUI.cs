/*
 * Draws the hangar window with Unity's immediate-mode GUI whenever GameManager reports the hangar
 * open. It paints a darkened background, a framed panel, a header with rank and wallet, grouped
 * left navigation with badges, a scrolling content column and a footer with repair and party
 * actions. Navigation has two levels: NavOf maps every Tab to a visible Nav group, clicking a
 * group lands on that group's FirstTab, and SubTabs adds a row of sibling tabs only for groups
 * with more than one entry. Buttons never change state inside OnGUI; they hand an action to Do and
 * the next Update runs it. A static instance set in Awake lets the static members Opened,
 * CurrentNavName and CurrentTabName read and steer the window.
 */
using UnityEngine;
namespace MecaBestias
{
    /// <summary>
    /// Fachada del hangar: el shell de la ventana (fondo, marco, navegación, cabecera,
    /// pie) que aloja las pantallas, cada una en su propio partial en Assets/Scripts/UI/Screens.
    /// Las pantallas pintan su contenido en una columna de <see cref="contentW"/>; aquí también
    /// vive el estado, los estilos y los helpers que comparten (barras, tarjetas, botones).
    /// </summary>
    public partial class HangarUI : MonoBehaviour
    {
        /// <summary>
        /// townSub indexes the list returned by TownSubs; SubTabs clamps it every frame, so it
        /// stays valid if that list shrinks.
        /// </summary>
        int townSub; bool showAchievements, showRelics;
        PartSlot forgeSlot; string forgeArmor, confirmRelease;
        string editUid;
        Vector2 scroll;
        System.Action pending; // acción diferida: se aplica al terminar el layout del frame
        /// <summary>
        /// Set in Awake; until then the static members return null or do nothing.
        /// </summary>
        static HangarUI inst;

        string expBeast;
        string breedA, breedB;
        string fuseDonor;
        bool showGaragePick;
        string deltaKey;
        bool showInfuse;
        int autoMode;
        int dollSlot;
        string dollPick;
        GUIStyle cellBtn, slotLabel;
        static string iconSpecies;
        bool showSpecChange;
        Shop.Cat shopCat;
        bool shopOpened;

        // Las tarjetas se calculan con anchura FIJA derivada del área visible (no del layout auto,
        // que antes encogía/agrandaba las celdas según el texto). Así todas miden igual y caben.
        float ColW(int n) { return Mathf.Max(300f, (contentW - (n - 1) * 16f - 12f) / n); }

        /// <summary>
        /// Runs at most one deferred action per frame, outside the GUI passes, so the layout and
        /// repaint passes of a frame see the same set of controls.
        /// </summary>
        void Update()
        {
            // The field is cleared before the call, so an action that calls Do itself schedules
            // for the next frame instead of being erased. Only one action is held, so a second Do
            // in the same frame replaces the first.
            if (pending != null) { var d = pending; pending = null; d(); }
        }
        /// <summary>Aplica el cambio de estado en el siguiente frame, nunca dentro del layout.</summary>
        void Do(System.Action a) { pending = a; }

        /// <summary>Icono dentro de layout que reserva cuadrado y lo pinta entero (sin deformar).</summary>
        static void LayoutIcon(Texture tex, float size)
        {
            // Passing the same size as both fixed width and height forces a square rect, so the
            // icon keeps its proportions regardless of the surrounding layout.
            var r = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            UIKit.Icon(r, tex);
        }

        void Awake()
        {
            inst = this;
        }

        /// <summary>Nombre de la sección visible mientras el hangar está abierto (null si está cerrado).</summary>
        public static string CurrentNavName =>
            inst != null && GameManager.Instance != null && GameManager.Instance.HangarOpen
                ? NavNames[(int)NavOf(inst.tab)] : null;

        /// <summary>Al abrir el hangar: sin bestias se aterriza en el concesionario; con la activa
        /// fuera de combate y nada desplegado, en el garaje.</summary>
        public static void Opened(PlayerProfile p)
        {
            // With no instance or no roster the current tab is left as it was.
            if (inst == null || p == null || p.beasts == null) return;
            // With an empty roster the dealer tab is shown, the scroll resets and editUid is
            // cleared, so no edit of a beast from a previous visit stays selected.
            if (p.beasts.Count == 0)
            {
                inst.tab = Tab.Concesionario;
                inst.scroll = Vector2.zero;
                inst.editUid = null;
                return;
            }
            var gm = GameManager.Instance;
            var active = p.ActiveBeast;
            // The active beast counts as knocked out at an hpFraction of 0.001 or less, and only
            // when nothing is deployed; in every other case the tab from the last visit is kept.
            if (gm != null && gm.Deployed == null && active != null && active.hpFraction <= 0.001f)
            {
                inst.tab = Tab.Garaje;
                inst.scroll = Vector2.zero;
                inst.editUid = null;
            }
        }

        /// <summary>Nombre de la pestaña destino (para pruebas de inicio).</summary>
        public static string CurrentTabName => inst != null ? inst.tab.ToString() : null;

        void OnGUI()
        {
            var gm = GameManager.Instance;
            // The method returns before UIKit.Begin, so a closed hangar draws nothing at all.
            if (gm == null || !gm.HangarOpen) return;
            UIKit.Begin();
            GUI.depth = 0;

            // The style properties below only return these fields, so they are null until this has
            // run.
            EnsureStyles();
            float surf = UIKit.W, H = UIKit.H;
            Rect full = new Rect(0, 0, surf, H);

            // Fondo: pintura de la ciudad, oscurecida. Con letterbox para no estirarla.
            UIKit.Fill(full, Color.black);
            var bg = ArtLibrary.Get("fondo_pueblo");
            // The background image is drawn with a 16:9 aspect over solid black, then covered by a
            // 55% black overlay.
            if (bg != null) UIKit.Image(full, bg, 16f / 9f, false);
            UIKit.Fill(full, new Color(0f, 0f, 0f, 0.55f));

            // The panel keeps a 32-unit margin left and right and 26 top and bottom. Inside it, a
            // 78-unit header band and a 74-unit footer band are reused by the side bar, the
            // divider lines, the content rect and the footer area, so changing one means changing
            // all of them.
            Rect panel = new Rect(32, 26, surf - 64, H - 52);
            UIKit.Fill(panel, new Color(0.04f, 0.055f, 0.08f, 0.94f));
            UIKit.Fill(new Rect(panel.x, panel.y, panel.width, 3), UIKit.Accent);

            // Navegación izquierda
            Rect side = new Rect(panel.x, panel.y + 78, 290, panel.height - 78 - 74);
            UIKit.Fill(side, new Color(0.02f, 0.03f, 0.045f, 0.75f));
            UIKit.Fill(new Rect(panel.x, panel.y + 78 - 1, panel.width, 1), new Color(1, 1, 1, 0.07f));
            UIKit.Fill(new Rect(panel.x, panel.yMax - 74, panel.width, 1), new Color(1, 1, 1, 0.07f));

            var profile = gm.Profile;
            // The header area is 62 high; the portrait, the title and the rank row are laid out
            // horizontally, with the wallet pushed to the right.
            GUILayout.BeginArea(new Rect(panel.x + 20, panel.y + 12, panel.width - 40, 62));
            GUILayout.BeginHorizontal();
            var port = ArtLibrary.Get("piloto_retrato");
            // The 12-unit gap is only added when the portrait exists, so the title shifts left
            // without it.
            if (port != null) { UIKit.LayoutImage(port, 52f, 52f, 1f, true); GUILayout.Space(12); }
            GUILayout.BeginVertical(GUILayout.Width(330));
            GUILayout.Label(L.T("HANGAR"), UIKit.Title);
            // La insignia va a la izquierda: la cartera presupuesta un solo chip a la derecha.
            var meRow = GUILayoutUtility.GetRect(300, 20, GUILayout.Width(300), GUILayout.Height(20));
            // Insignia and rank text go into a manually reserved 300x20 rect, with the label
            // offset 36 to clear the 30-wide insignia.
            Ranks.DrawInsignia(new Rect(meRow.x, meRow.y + 1, 30, 18), profile);
            GUI.Label(new Rect(meRow.x + 36, meRow.y - 2, 280, 24), UIKit.Col(Ranks.Name(profile), Ranks.ColorOf(profile))
                + UIKit.Col(L.T("  ·  Comandante nivel ") + Commander.Level(profile), new Color(0.6f, 0.66f, 0.74f)), UIKit.Small);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();

            // La cartera arriba a la derecha.
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Credits use the N0 format with group separators; fragments and cores are printed as
            // plain numbers.
            Chip(L.T("Créditos  <b>") + profile.credits.ToString("N0") + "</b>", new Color(0.55f, 0.33f, 0.06f));
            Chip(L.T("Fragmentos  <b>") + profile.fragments + "</b>", new Color(0.08f, 0.33f, 0.45f));
            Chip(L.T("Núcleos antiguos  <b>") + profile.ancientCores + "</b>", new Color(0.33f, 0.18f, 0.5f));
            GUILayout.EndHorizontal();
            GUILayout.Label(UIKit.Col(L.T("Chatarra "), new Color(0.85f, 0.7f, 0.5f)) + "<b>" + profile.scrap + "</b>"
                + "   " + BiomeMats.Inline(profile), RightSmall);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            GUILayout.BeginArea(new Rect(side.x + 12, side.y + 12, side.width - 24, side.height - 24));
            // -2 matches no group, so the first grouped entry always gets its header, with a
            // 2-unit gap instead of 12. Entries with a negative group get no header, but they
            // still update lastGroup, so a group that comes after one of them prints its header
            // again.
            int lastGroup = -2;
            for (int i = 0; i < NavNames.Length; i++)
            {
                // The loop index is cast to Nav and also indexes NavNames and NavGroupOf, so all
                // three must follow the order of the Nav enum.
                var nav = (Nav)i;
                // The skip happens before the group logic, so the hidden entry leaves no trace in
                // lastGroup.
                if (nav == Nav.Diarias && DailySystem.Instance == null) continue; // función desactivada
                // The flexible space above Shadow takes up all leftover height and pins that entry
                // to the bottom of the side bar.
                if (nav == Nav.Shadow) GUILayout.FlexibleSpace(); // Shadow pegada al pie

                // Las pestañas van agrupadas (distribución alla FF NAVI Hub).
                int grp = NavGroupOf[i];
                if (grp != lastGroup && grp >= 0)
                {
                    GUILayout.Space(lastGroup == -2 ? 2 : 12);
                    GUILayout.Label(NavGroups[grp], NavGroupStyle);
                }
                lastGroup = grp;

                // An entry is highlighted when the current tab belongs to its group, so both
                // Taller and Armaduras light up Equipo.
                bool on = NavOf(tab) == nav;
                var r = GUILayoutUtility.GetRect(new GUIContent(L.T(NavNames[i])), on ? NavOnStyle : NavStyle,
                    GUILayout.Height(nav == Nav.Shadow ? 46 : 40));
                if (nav == Nav.Shadow) UIKit.Fill(r, new Color(0.45f, 0.3f, 0.75f, on ? 0.55f : 0.25f));
                // The click is deferred through Do. It lands on the group's first tab and resets
                // the scroll and shopOpened, so a group is always entered at its root.
                if (GUI.Button(r, L.T(NavNames[i]), on ? NavOnStyle : NavStyle))
                {
                    var target = FirstTab(nav);
                    Do(() => { tab = target; scroll = Vector2.zero; shopOpened = false; });
                }
                // Indicador lateral de la pestaña activa, estilo nav de cockpit.
                if (on) UIKit.Fill(new Rect(r.x, r.y + 4, 4, r.height - 8), UIKit.Accent);
                // Contador de aviso en la esquina de la pestaña (FF8-menú).
                string badge = NavBadge(gm, nav);
                if (badge != null)
                {
                    // The badge is at least 26 wide and is right-aligned 10 units inside the
                    // entry. For example, a "3" measuring 12 wide gets width max(26, 22) = 26 and
                    // x = r.xMax - 36; the x set on the next line replaces the first estimate.
                    var s = BadgeStyle.CalcSize(new GUIContent(badge));
                    var br = new Rect(r.xMax - s.x - 12, r.y + (r.height - 24) / 2f, Mathf.Max(26f, s.x + 10), 24);
                    br.x = r.xMax - br.width - 10;
                    GUI.Label(br, badge, BadgeStyle);
                }
            }
            GUILayout.EndArea();

            // Contenido
            Rect content = new Rect(side.xMax + 24, panel.y + 78 + 14, panel.xMax - side.xMax - 44, panel.height - 78 - 74 - 24);
            // This is set before SubTabs and DrawContent, so every screen this frame sizes cards
            // from it. With contentW 1000, ColW(3) = (1000 - 32 - 12) / 3 ≈ 318.7; ColW(4) would
            // be 235 and is raised to the 300 floor, so four cards then overflow the column.
            contentW = content.width - 36; // ancho real: manda en todas las tarjetas del frame
            GUILayout.BeginArea(content);
            // SubTabs returns the height it used, 0 or 56, and the scroll view gets the remaining
            // height.
            float subH = SubTabs(gm);
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(content.height - subH));
            DrawContent(gm);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // Pie: acciones rápidas + cerrar
            GUILayout.BeginArea(new Rect(panel.x + 20, panel.yMax - 74 + 14, panel.width - 40, 54));
            DrawFooter(gm);
            GUILayout.EndArea();

            // Avisos del juego (legendario conseguido, resultados) visibles también en el hangar.
            GameHUD.DrawToasts(gm, surf, 112f);
        }

        /// <summary>Grupo visible al que pertenece cada sección (FF13, referencia NAVI Hub).</summary>
        static Nav NavOf(Tab t)
        {
            // Only Equipo and Mejorar hold two tabs each. Garaje and any tab not listed fall to
            // Nav.Garaje.
            switch (t)
            {
                case Tab.Taller: case Tab.Armaduras: return Nav.Equipo;
                case Tab.Nucleo: case Tab.Talentos: return Nav.Mejorar;
                case Tab.Concesionario: return Nav.Concesionario;
                case Tab.Forja: return Nav.Forja;
                case Tab.Comandante: return Nav.Comandante;
                case Tab.Carrera: return Nav.Carrera;
                case Tab.Pueblo: return Nav.Pueblo;
                case Tab.Diarias: return Nav.Diarias;
                case Tab.Arena: return Nav.Arena;
                case Tab.Bestiario: return Nav.Registro;
                case Tab.Shadow: return Nav.Shadow;
                default: return Nav.Garaje;
            }
        }

        /// <summary>Primera subpestaña de cada grupo (al cambiar de grupo se aterriza en la raíz).</summary>
        static Tab FirstTab(Nav n)
        {
            // For every group listed here NavOf(FirstTab(n)) gives back n, so clicking a group
            // always highlights that same group.
            switch (n)
            {
                case Nav.Equipo: return Tab.Taller;
                case Nav.Mejorar: return Tab.Nucleo;
                case Nav.Concesionario: return Tab.Concesionario;
                case Nav.Forja: return Tab.Forja;
                case Nav.Comandante: return Tab.Comandante;
                case Nav.Carrera: return Tab.Carrera;
                case Nav.Pueblo: return Tab.Pueblo;
                case Nav.Diarias: return Tab.Diarias;
                case Nav.Arena: return Tab.Arena;
                case Nav.Registro: return Tab.Bestiario;
                case Nav.Shadow: return Tab.Shadow;
                default: return Tab.Garaje;
            }
        }

        /// <summary>
        /// EnsureStyles creates these and rebuilds them when their textures are lost; they are read
        /// through the properties below.
        /// </summary>
        GUIStyle navStyle, navOnStyle, navGroupStyle, badgeStyle, rightSmall, primaryButton, subOn, subOff;

        /// <summary>Contador de aviso de una pestaña (null si no hay que avisar nada).</summary>
        string NavBadge(GameManager gm, Nav n)
        {
            // Returns the text for the red corner counter, or null for no counter; groups not
            // listed never show one.
            var p = gm.Profile;
            switch (n)
            {
                case Nav.Comandante:
                    // With no spec chosen (0), the badge is "!" once the commander level reaches
                    // ChooseLevel. After a spec is chosen it shows the number of unspent points.
                    if (p.spec == 0) return Commander.Level(p) >= Commander.ChooseLevel ? "!" : null;
                    int free = Commander.FreePoints(p);
                    return free > 0 ? free.ToString() : null;
                case Nav.Pueblo:
                    // Shows how many expeditions are ready, hidden at zero.
                    int ready = ExpeditionsReady(p);
                    return ready > 0 ? ready.ToString() : null;
                case Nav.Carrera:
                    int next = Ranks.Rank(p) + 1;
                    // next is checked against both Count and MaxRank before MeritsFor is indexed,
                    // so the top rank shows no badge and cannot go out of range.
                    return next < Ranks.Count && next <= Ranks.MaxRank && p.merits >= Ranks.MeritsFor[next] ? "!" : null;
            }
            return null;
        }
        GUIStyle NavStyle => navStyle;
        GUIStyle NavOnStyle => navOnStyle;
        GUIStyle NavGroupStyle => navGroupStyle;
        GUIStyle BadgeStyle => badgeStyle;
        GUIStyle RightSmall => rightSmall;
        GUIStyle PrimaryButton => primaryButton;

        void EnsureStyles()
        {
            // A style whose hover texture has been destroyed compares equal to null under Unity's
            // object equality, which triggers a full rebuild. The chip cache is cleared along with
            // it, so chip textures are rebuilt too.
            if (navStyle != null && navStyle.hover.background != null) return;
            chipStyles.Clear();
            navStyle = new GUIStyle(UIKit.Label) { fontSize = 20, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            navStyle.padding = new RectOffset(18, 10, 6, 6);
            navStyle.normal.textColor = new Color(0.8f, 0.84f, 0.9f);
            navStyle.hover.background = UIKit.Tex(new Color(1, 1, 1, 0.06f));
            navStyle.hover.textColor = Color.white;
            // The copy inherits the padding, font size and hover texture of navStyle, then
            // overrides normal and hover with the orange tint.
            navOnStyle = new GUIStyle(navStyle) { fontStyle = FontStyle.Bold };
            navOnStyle.normal.background = navOnStyle.hover.background = UIKit.Tex(new Color(1f, 0.6f, 0.15f, 0.16f));
            navOnStyle.normal.textColor = navOnStyle.hover.textColor = Color.white;
            navGroupStyle = new GUIStyle(UIKit.Small) { fontSize = 14, fontStyle = FontStyle.Bold, wordWrap = false };
            navGroupStyle.normal.textColor = new Color(0.5f, 0.56f, 0.64f);
            navGroupStyle.padding = new RectOffset(8, 4, 4, 2);
            badgeStyle = new GUIStyle(UIKit.Small) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            badgeStyle.normal.background = UIKit.Tex(new Color(0.85f, 0.3f, 0.2f));
            badgeStyle.normal.textColor = Color.white;
            rightSmall = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleRight, wordWrap = false };
            primaryButton = new GUIStyle(UIKit.Button);
            primaryButton.normal.background = UIKit.Tex(new Color(0.85f, 0.45f, 0.08f));
            primaryButton.hover.background = UIKit.Tex(new Color(0.95f, 0.55f, 0.15f));
            subOff = new GUIStyle(UIKit.Tab) { fontSize = 18 };
            subOff.normal.background = UIKit.Tex(new Color(1, 1, 1, 0.05f));
            subOff.hover.background = UIKit.Tex(new Color(1, 1, 1, 0.1f));
            subOff.normal.textColor = new Color(0.78f, 0.82f, 0.88f);
            // subOn starts from subOff and differs only in bold text, a solid orange background in
            // both states, and white text.
            subOn = new GUIStyle(subOff) { fontStyle = FontStyle.Bold };
            subOn.normal.background = subOn.hover.background = UIKit.Tex(new Color(1f, 0.6f, 0.15f, 0.85f));
            subOn.normal.textColor = subOn.hover.textColor = Color.white;
        }

        // Los chips de cartera repiten pocos colores: se cachean en vez de alocar dos
        // Texture2D por chip por frame.
        void Chip(string text, Color bg)
        {
            // The cache is keyed by the exact Color; an entry is rebuilt when it is missing or its
            // background texture no longer exists. The callers pass three constant colours, so the
            // cache stays at three entries.
            if (!chipStyles.TryGetValue(bg, out var s) || s.normal.background == null)
            {
                s = new GUIStyle(UIKit.Label) { fontSize = 19, alignment = TextAnchor.MiddleCenter, wordWrap = false };
                s.normal.background = UIKit.Tex(bg);
                s.normal.textColor = Color.white;
                s.padding = new RectOffset(14, 14, 4, 4);
                s.margin = new RectOffset(8, 0, 0, 0);
                chipStyles[bg] = s;
            }
            GUILayout.Label(text, s, GUILayout.Height(32));
        }

        /// <summary>Subpestañas de la sección visible (sin las otras no se ve qué hay dentro).</summary>
        float SubTabs(GameManager gm)
        {
            // names stays null for groups with a single tab, and those draw no sub-tab row.
            string[] names = null;
            int cur = 0;
            System.Action<int> pick = null;
            switch (NavOf(tab))
            {
                case Nav.Equipo:
                    names = new[] { L.T("Equipo"), L.T("Lista de piezas") };
                    cur = tab == Tab.Armaduras ? 1 : 0;
                    pick = i => { tab = i == 1 ? Tab.Armaduras : Tab.Taller; scroll = Vector2.zero; };
                    break;
                case Nav.Mejorar:
                    names = new[] { L.T("Núcleo y evolución"), L.T("Talentos y habilidades") };
                    cur = tab == Tab.Talentos ? 1 : 0;
                    pick = i => { tab = i == 1 ? Tab.Talentos : Tab.Nucleo; scroll = Vector2.zero; };
                    break;
                case Nav.Pueblo:
                    var subs = TownSubs(gm);
                    names = new string[subs.Count];
                    for (int i = 0; i < subs.Count; i++) names[i] = subs[i].name;
                    // Max(0, …) keeps the upper bound from going negative when the list is empty.
                    // For example, townSub 3 with a list shrunk to two entries becomes 1.
                    townSub = Mathf.Clamp(townSub, 0, Mathf.Max(0, subs.Count - 1));
                    cur = townSub;
                    pick = i => { townSub = i; scroll = Vector2.zero; };
                    break;
            }
            // With zero or one name, nothing is drawn and the height is 0, so the scroll view
            // keeps the full content height.
            if (names == null || names.Length <= 1) return 0f; // grupo unitario: sin fila extra

            GUILayout.BeginHorizontal();
            for (int i = 0; i < names.Length; i++)
            {
                // A fresh copy per iteration; a lambda capturing the shared loop variable i would
                // see its final value, names.Length, when it runs next frame.
                int idx = i;
                if (GUILayout.Button(names[i], i == cur ? subOn : subOff, GUILayout.Height(42), GUILayout.MinWidth(170)))
                    Do(() => pick(idx));
                GUILayout.Space(4);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(10);
            // This fixed height must match the rows drawn above, since OnGUI subtracts it from the
            // scroll view height.
            return 56f;
        }

        void DrawContent(GameManager gm)
        {
            // Picks the screen from the exact Tab; a tab without a case draws an empty column.
            switch (tab)
            {
                case Tab.Concesionario: DrawShop(gm); break;
                case Tab.Garaje: DrawGarage(gm); break;
                case Tab.Taller: DrawEquipDoll(gm); break;
                case Tab.Armaduras: DrawWorkshop(gm); break;
                case Tab.Nucleo: DrawCore(gm); break;
                case Tab.Talentos: DrawTalents(gm); break;
                case Tab.Arena: DrawArena(gm); break;
                case Tab.Pueblo: DrawTown(gm); break;
                // The community card always shows; the daily panel only appears when the daily
                // system exists.
                case Tab.Diarias: Community.DrawCard(gm); if (DailySystem.Instance != null) DailySystem.DrawPanel(gm); break;
                case Tab.Comandante: DrawCommander(gm); break;
                case Tab.Shadow: DrawShadowShop(gm); break;
                case Tab.Carrera: DrawCareer(gm); break;
                case Tab.Forja: DrawForge(gm); break;
                case Tab.Bestiario:
                    GUILayout.BeginHorizontal();
                    // The Bestiario group switches between its three views with two local flags
                    // instead of SubTabs. The flags outlive tab changes, so returning here reopens
                    // the last view.
                    if (GUILayout.Button(L.T("Bestiario"), !showAchievements && !showRelics ? UIKit.TabOn : UIKit.Tab, GUILayout.Width(220), GUILayout.Height(36)))
                        Do(() => { showAchievements = false; showRelics = false; });
                    if (GUILayout.Button(L.T("Logros y títulos (") + Achievements.Count(gm.Profile) + "/" + Achievements.All.Count + ")",
                        showAchievements ? UIKit.TabOn : UIKit.Tab, GUILayout.Width(320), GUILayout.Height(36)))
                        Do(() => { showAchievements = true; showRelics = false; });
                    // The Reliquias button is only drawn when that feature is on, and the relic
                    // count treats a null list as 0.
                    if (Content.On(Content.Feature.Reliquias) && GUILayout.Button(L.T("Reliquias (") + (gm.Profile.relics != null ? gm.Profile.relics.Count : 0) + "/" + Relics.Ids.Length + ")",
                        showRelics ? UIKit.TabOn : UIKit.Tab, GUILayout.Width(240), GUILayout.Height(36)))
                        Do(() => { showRelics = true; showAchievements = false; });
                    GUILayout.EndHorizontal();
                    GUILayout.Space(6);
                    // When both flags are somehow set, relics take priority over achievements.
                    if (showRelics) DrawRelics(gm);
                    else if (showAchievements) DrawAchievements(gm);
                    else DrawBestiary(gm);
                    break;
            }
        }

        void DrawFooter(GameManager gm)
        {
            GUILayout.BeginHorizontal();
            // The total repair cost is read once and used both for the label and for the Shadow
            // check below.
            int cost = gm.RepairAllCost();
            // While an emergency rescue is available, it replaces the repair button entirely.
            if (gm.NeedsEmergencyRescue())
            {
                if (GUILayout.Button("<b>" + UIKit.Col(L.T("Rescate gratis"), new Color(1f, .8f, .3f)) + "</b>", UIKit.Button, GUILayout.Width(210), GUILayout.Height(40)))
                    Do(gm.EmergencyRescue);
            }
            else
            {
                // Puede haber reparación gratuita aunque el total en créditos sea 0.
                bool hasFree = false;
                // One beast with a free first repair is enough to enable the button even when the
                // credit total is 0.
                foreach (var bb in gm.Profile.beasts) if (gm.FirstRepairFree(bb)) { hasFree = true; break; }
                // GUI.enabled is global, so it is restored right after this button to keep later
                // footer controls clickable.
                GUI.enabled = cost > 0 || hasFree;
                if (GUILayout.Button(cost > 0 ? L.T("Curar todas (") + cost + L.T(" cr)") : (hasFree ? UIKit.Col(L.T("Curar todas (gratis)"), new Color(0.5f, 1f, 0.6f)) : L.T("Todas sanas")), UIKit.Button, GUILayout.Width(210), GUILayout.Height(40)))
                    Do(gm.RepairAll);
                GUI.enabled = true;
            }
            // Con Shadow activa, la reparación que los créditos no cubren se paga en Shadow.
            if (cost > gm.Profile.credits && CloudSave.Enabled)
            {
                // Only the beasts the credits cannot cover are priced; each one's credit repair
                // cost is converted with ShadowRepairPrice and the results are summed.
                var lacking = gm.UnaffordableRepairs();
                if (lacking.Count > 0)
                {
                    int scost = 0;
                    foreach (var bb in lacking) scost += Progression.ShadowRepairPrice(Progression.RepairCost(bb));
                    if (GUILayout.Button(UIKit.Col(L.T("Resto con Shadow (") + scost + ")", new Color(0.75f, 0.6f, 1f)),
                        UIKit.Button, GUILayout.Width(230), GUILayout.Height(40)))
                        CloudSave.AskRepair(lacking, true);
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label(UIKit.Col(L.T("Party"), new Color(0.6f, 0.66f, 0.74f)), UIKit.Label, GUILayout.Width(60), GUILayout.Height(44));
            // Estrategia del equipo: pulsar el botón alterna estilo y cuántas piezas hay de cada uno.
            if (GUILayout.Button(L.T(GameManager.AutoPartyModes[autoMode]) + " ►", UIKit.Button, GUILayout.Width(200), GUILayout.Height(44)))
                autoMode = (autoMode + 1) % GameManager.AutoPartyModes.Length;
            // The companion count cycles from 1 up to the slot limit. With 3 slots it goes 1, 2,
            // 3, 1. A stored value above the limit is shown clamped, and the modulo wraps it on
            // the next press, for example 5 % 3 + 1 = 3.
            if (GUILayout.Button("+" + Mathf.Min(autoCount, Guilds.CompanionSlots(gm.Profile)), UIKit.Button, GUILayout.Width(54), GUILayout.Height(44)))
                autoCount = autoCount % Guilds.CompanionSlots(gm.Profile) + 1;
            // The mode, which the button above cycles through AutoPartyModes, and the clamped
            // count are copied into locals, so the deferred deploy uses this frame's values even
            // if the fields change before Update runs.
            int am = autoMode, ac = Mathf.Min(autoCount, Guilds.CompanionSlots(gm.Profile));
            if (GUILayout.Button(L.T("<b>Desplegar party</b>"), PrimaryButton, GUILayout.Width(200), GUILayout.Height(44)))
                Do(() => gm.AutoParty(ac, am));
            GUILayout.Space(24);
            // Closing is deferred like every other state change, so the window still finishes this
            // frame's layout.
            if (GUILayout.Button(L.T("Cerrar  [E / Esc]"), UIKit.Button, GUILayout.Width(190), GUILayout.Height(44)))
                Do(gm.CloseHangar);
            GUILayout.EndHorizontal();
        }
    }
}
