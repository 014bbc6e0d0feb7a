/*
 * Draws the world map overlay every GUI pass, either as a north-up minimap in the bottom-right
 * corner or, when the game manager's map flag is set, as an 860-pixel full map centred on screen.
 * Both views share DrawMarkers and ToMap, which turn world X/Z positions into points inside a
 * screen rectangle using a centre and a half-extent; the minimap uses the player position and
 * radius, the full map uses the origin and the world's half size. Only the full map places text
 * labels, and it runs them through a collision pass that reuses a per-frame list of placed
 * rectangles and a cache of measured labels. Two small textures, a shaded dot and an arrow, are
 * generated once and tinted through GUI.color for every marker.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Minimapa fijo (N arriba) abajo a la derecha + mapa completo (M).
    /// Muestra: bestias (rojo), guardianes (magenta), tu bestia (cian), campamentos, ruinas, nodos de mineral y objetivo.
    /// Esquema de color: enemigos salvajes = rojo intenso; guardianes = magenta brillante y punto
    /// 1.3× más grande; TU bestia = cian. Así se distinguen a simple vista.
    /// El MAPA COMPLETO (M) es un cuadrado de 860px con etiquetas que no se enciman; al pasar
    /// el puntero sobre una zona de caza aparece su ficha.
    /// </summary>
    public class MiniMap : MonoBehaviour
    {
        /// <summary>
        /// Half-extent in world units of the square the minimap shows; it sizes both the texture
        /// window and the marker projection, so the minimap always covers 2 × radius world units.
        /// </summary>
        public float radius = 170f;
        /// <summary>
        /// Marker colours are public and static so the legend strings below use exactly the same
        /// values as the dots.
        /// </summary>
        public static readonly Color EnemyColor = new Color(1f, 0.3f, 0.25f);
        public static readonly Color GuardianColor = new Color(1f, 0.25f, 0.85f);
        public static readonly Color OwnBeastColor = new Color(0.3f, 0.9f, 1f);
        public static readonly Color GoalColor = new Color(1f, 0.85f, 0.15f);
        /// <summary>
        /// Generated once on first use by Ensure and shared by every instance; dot doubles as the
        /// hunt-zone circle on the full map.
        /// </summary>
        static Texture2D dot, arrow;
        /// <summary>
        /// Built on first use and then reused for the rest of the run, because their content never
        /// depends on game state.
        /// </summary>
        static string mapKeyText, mapTitleText, mapLegendText, mapHoverHintText;
        /// <summary>
        /// Species list per zone, filled lazily so HuntZones.SpeciesNames runs at most once for
        /// each zone object.
        /// </summary>
        readonly Dictionary<HuntZones.Zone, string> zoneSpecies = new Dictionary<HuntZones.Zone, string>();
        /// <summary>
        /// On a miss the assignment expression stores the result and also returns it, so the first
        /// lookup fills the cache and gives back the same string.
        /// </summary>
        string ZoneSpecies(HuntZones.Zone z)
            => zoneSpecies.TryGetValue(z, out string s) ? s : zoneSpecies[z] = HuntZones.SpeciesNames(z);
        // Textos cacheados: OnGUI se redibuja cada frame y estos solo cambian al cruzar de
        // bioma o zona, al subir de nivel o al señalar otra zona.
        readonly TextMemo biomeMemo = new TextMemo();
        /// <summary>
        /// Rebuilt only when the zone's range, its name or the active beast's level changes; a
        /// level-up alone recolours the band.
        /// </summary>
        readonly TextMemo zoneMemo = new TextMemo();
        readonly TextMemo zoneSpeciesMemo = new TextMemo();
        /// <summary>
        /// Keyed on the hovered zone together with the level and species text, so moving between
        /// zones rebuilds the tooltip once instead of every frame.
        /// </summary>
        readonly TextMemo hoverMemo = new TextMemo();
        // Etiquetas del [M] mapa completo: rectángulos ya colocados en este frame y etiquetas
        // ya medidas (evita CalcSize/CalcHeight por etiqueta por frame).
        readonly List<Rect> placed = new List<Rect>();
        /// <summary>
        /// Keyed by the raw label text; a colour change for the same text reuses the entry and
        /// re-measures it instead of adding another.
        /// </summary>
        readonly Dictionary<string, MapLabel> labelCache = new Dictionary<string, MapLabel>();
        // Último frame en que se dibujó el mapa completo: si estuvo cerrado, la cache se vacía al reabrir.
        int lastFullFrame = -10;

        void Awake()
        {
            // Turns off the Layout pass for this component, so OnGUI runs once per event instead
            // of twice; GUILayout calls cannot be used in this class.
            useGUILayout = false;
        }

        void OnGUI()
        {
            // Each early return below hides both the minimap and the full map for the whole frame.
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.Profile == null || gm.InTitle || gm.HangarOpen || gm.DialogOpen) return;
            if (gm.World == null || gm.World.mapTexture == null) return;
            // Con la limpieza de HUD activa se oculta el minimapa, salvo que se haya abierto el [M] mapa a propósito.
            if (VideoTour.CleanHud && !gm.ShowMap) return;
            // Instancias y regiones aparte no muestran el mapa del mundo.
            if (gm.InDungeon || gm.InSky || gm.InTower || gm.InRegion) return;
            // Modo foto activo: sin minimapa.
            if (PhotoMode.Active) return;

            // UIKit.Begin runs before any sizing because the drawing code reads UIKit.W and
            // UIKit.H for the screen size.
            UIKit.Begin();
            // A higher GUI.depth draws behind other OnGUI scripts that use a lower value.
            GUI.depth = 5;
            Ensure();
            if (gm.ShowMap) DrawFull(gm);
            else DrawMini(gm);
        }

        static void Ensure()
        {
            // The texture check works as a one-time guard; both textures are created together, so
            // a non-null dot means arrow exists as well.
            if (dot) return;
            dot = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            arrow = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // The 15.5 offset puts the centre between the middle pixels of the 32×32 grid.
                    float dx = x - 15.5f, dy = y - 15.5f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha is 1 up to distance 14 and falls linearly to 0 at 15, which gives a
                    // one-pixel antialiased edge.
                    float a = Mathf.Clamp01(15f - d);
                    // Círculo lleno con borde más oscuro para que destaque sobre terreno verde/gris.
                    float shade = d > 12f ? 0.25f : 1f;
                    // The grey ring (d > 12, shade 0.25) stays dark under any tint because
                    // GUI.color multiplies the pixel; for example a red tint gives the rim (0.25,
                    // 0.075, 0.06).
                    dot.SetPixel(x, y, new Color(shade, shade, shade, a));
                    // Triángulo apuntando arriba (frente del jugador)
                    float t = y / 31f;
                    // Half-width of the triangle in texture units: 0.5 at the base, 0 at the apex.
                    float half = (1f - t) * 0.5f;
                    float ax = Mathf.Abs(x / 31f - 0.5f);
                    // The second condition cuts a V notch into the base. At the bottom row (t = 0)
                    // pixels with ax < 0.27 are removed, which leaves two wings, and the notch
                    // closes by t = 0.30.
                    bool inT = ax < half && !(t < 0.30f && ax < (0.30f - t) * 0.9f);
                    arrow.SetPixel(x, y, inT ? Color.white : new Color(1, 1, 1, 0));
                }
            // Apply uploads the SetPixel changes to the GPU; without it the textures would draw
            // with their initial contents.
            dot.Apply();
            arrow.Apply();
        }

        void DrawMini(GameManager gm)
        {
            float gw = UIKit.W, gh = UIKit.H;
            float size = 250f;
            // The map square sits 20 px from the right and bottom screen edges.
            Rect r = new Rect(gw - size - 20, gh - size - 20, size, size);
            Vector3 center = gm.PlayerPosition;
            float worldWidth = gm.World.halfSize * 2f;
            // The dark fill is 3 px larger on each side and acts as the frame behind the map
            // texture.
            UIKit.Fill(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), new Color(0, 0, 0, 0.7f));
            // The UV window starts at the world position minus radius, shifted by halfSize so the
            // world origin maps to the texture centre. For example, halfSize 1000 and player x = 0
            // give u = (0 − 170 + 1000) / 2000 = 0.415, with width 340 / 2000 = 0.17. World Z maps
            // to V because texture V runs bottom-to-top, the same way north points up.
            Rect src = new Rect((center.x - radius + gm.World.halfSize) / worldWidth,
                (center.z - radius + gm.World.halfSize) / worldWidth,
                radius * 2f / worldWidth, radius * 2f / worldWidth);
            GUI.DrawTextureWithTexCoords(r, gm.World.mapTexture, src);
            // The same centre and radius are passed to DrawMarkers, so the dots line up with the
            // texture window.
            DrawMarkers(gm, r, center, radius, false);
            // The player arrow is drawn after the markers so it stays on top at the centre.
            DrawPlayer(gm, r.center, 22f);
            GUIStyle smallC = UIKit.Variant(UIKit.Small, TextAnchor.MiddleRight);
            if (mapKeyText == null) mapKeyText = UIKit.Col(L.T("[M] Mapa"), Color.white);
            GUI.Label(new Rect(r.x, r.yMax - 26, r.width - 6, 24), mapKeyText, smallC);
            GUI.Label(new Rect(r.x + 6, r.y + 2, 30, 24), "<b>N</b>", UIKit.Small);
            if (gm.Biomes != null && !gm.InArena)
            {
                // The biome enum value indexes both BiomeNames and BiomeColors.
                int bi = (int)gm.Biomes.Current;
                if (!biomeMemo.Is(bi))
                    biomeMemo.text = "<b>" + UIKit.Col(WorldGenerator.BiomeNames[bi], WorldGenerator.BiomeColors[bi]) + "</b>";
                // Labels above the map are stretched 200 px to the left and right-aligned, so long
                // text grows leftward away from the screen edge.
                GUI.Label(new Rect(r.x - 200, r.y - 28, r.width + 200, 26), biomeMemo.text, smallC);
            }
            // Reloj + tormenta ACTIVA.
            if (SkySystem.Instance != null)
            {
                // While a storm is active, its coloured name is placed in front of the clock on
                // the same line.
                string sky = SkySystem.ClockText();
                if (SkySystem.Instance.StormActive)
                    sky = UIKit.Col(SkySystem.StormNames[(int)SkySystem.Instance.CurrentStorm],
                            new Color(0.7f, 0.85f, 1f))
                        + "   " + sky;
                GUI.Label(new Rect(r.x - 200, r.y - 52, r.width + 200, 26), sky, smallC);
            }
            // Zona de caza actual, coloreada según el nivel de la bestia activa.
            if (HuntZones.Instance != null && HuntZones.Instance.Current != null && !gm.InArena)
            {
                HuntZones.Zone z = HuntZones.Instance.Current;
                var ab = gm.Profile.ActiveBeast;
                // With no active beast, level 1 is used to colour the zone band.
                int lv = ab != null ? ab.level : 1;
                // Unused TextMemo slots are passed as zeros and nulls so that only min, max, level
                // and name decide when to rebuild.
                if (!zoneMemo.Is(z.min, z.max, lv, 0f, null, null, z.name))
                    zoneMemo.text = "<b>" + UIKit.Col(L.T("Zona de caza: ") + z.name + L.T(" · Nv ") + z.min + "-" + z.max, HuntZones.BandColor(z, lv)) + "</b>";
                GUI.Label(new Rect(r.x - 260, r.y - 100, r.width + 260, 26), zoneMemo.text, smallC);
                // The memo key is the species string itself, so the coloured line is rebuilt only
                // when that string changes.
                string sp = ZoneSpecies(z);          // cacheado (antes alocaba por frame)
                if (!zoneSpeciesMemo.Is(0, 0, 0, 0f, null, null, sp))
                    zoneSpeciesMemo.text = UIKit.Col(L.T("Salen: ") + sp, new Color(0.85f, 0.85f, 0.85f));
                GUI.Label(new Rect(r.x - 260, r.y - 76, r.width + 260, 24), zoneSpeciesMemo.text, smallC);
            }
        }

        void DrawFull(GameManager gm)
        {
            float gw = UIKit.W, gh = UIKit.H;
            // El minimapa NO cambia de tamaño con esto.
            float size = 860f;
            // The square is centred on screen and pushed 20 px down to leave room for the title
            // placed 50 px above it.
            Rect r = new Rect((gw - size) / 2, (gh - size) / 2 + 20, size, size);
            // Dims the whole screen first, then draws a darker 4 px frame just behind the map.
            UIKit.Fill(new Rect(0, 0, gw, gh), new Color(0, 0, 0, 0.55f));
            UIKit.Fill(new Rect(r.x - 4, r.y - 4, r.width + 8, r.height + 8), new Color(0, 0, 0, 0.9f));
            GUI.DrawTexture(r, gm.World.mapTexture);
            // With the origin as centre and halfSize as the half-extent, the entire world fits the
            // square, which matches the halfSize offset used by the minimap UV maths.
            Vector3 center = new Vector3(0, 0, 0); // mundo completo
            float half = gm.World.halfSize;
            // Colisión de etiquetas: se reinicia cada frame; la cache solo si el mapa estuvo cerrado.
            placed.Clear();
            // A gap of more than one frame means the map was closed in between, so cached
            // measurements are dropped. Consecutive frames differ by exactly 1 and keep the cache;
            // the initial −10 forces a clear on the first opening.
            if (Time.frameCount - lastFullFrame > 1) labelCache.Clear();
            lastFullFrame = Time.frameCount;
            // Dots are drawn before any label so that text boxes lie on top of them.
            DrawMarkers(gm, r, center, half, true);
            // Biomas
            for (int i = 0; i < gm.World.biomeLabelPos.Count; i++)
            {
                // Label slot i belongs to biome i + 1, so biome index 0 never gets a label.
                int b = i + 1;
                SpeciesDef bs = Catalog.BiomeSpecies(b);
                // If the biome has a species definition, a second line is added with its name and
                // minimum level.
                string txt = WorldGenerator.BiomeNames[b].ToUpper() + (bs != null ? "\n" + bs.name + L.T(" · Nv ") + bs.minLevel + "+" : "");
                // Labels claim space in call order, so biome names get first pick of the free
                // positions and later labels move around them.
                Label(gm, r, center, half, gm.World.biomeLabelPos[i], txt, WorldGenerator.BiomeColors[b]);
            }
            Label(gm, r, center, half, gm.World.townCenter, L.T("Pueblo"), Color.white);
            if (gm.Races != null)
            {
                // Carreras: con la medalla obtenida, si la hay.
                for (int i = 0; i < 4; i++)
                {
                    // Four race slots are checked; a slot whose start position is not available is
                    // skipped.
                    if (gm.Races.StartPos(i, out Vector3 p))
                    {
                        RaceRecord rr = RaceSystem.Record(gm.Profile, i);
                        // The medal suffix appears only when the stored medal value is above 0.
                        Label(gm, r, center, half, p, L.T("Carrera") + (rr.medal > 0
                            ? " (" + RaceSystem.MedalName(rr.medal) + ")" : ""),
                            new Color(0.3f, 1f, 0.5f));
                    }
                }
            }
            if (gm.Nests != null)
                for (int i = 0; i < gm.Nests.Spots.Count; i++)
                    if (gm.Nests.Ready(i))
                        Label(gm, r, center, half, gm.Nests.Spots[i], L.T("Nido"), new Color(0.4f, 1f, 0.9f));
            if (gm.Lakes != null)
                for (int i = 0; i < gm.Lakes.Spots.Count; i++)
                    if (gm.Lakes.Ready(i))
                        Label(gm, r, center, half, gm.Lakes.Spots[i], L.T("Tesoro"), new Color(1f, 0.8f, 0.3f));
            // The crater label appears only once the profile's story step reaches 21.
            if (gm.Profile.storyStep >= 21)
                Label(gm, r, center, half, gm.World.crater, L.T("Cráter del Núcleo"), new Color(0.75f, 0.4f, 1f));
            // A zero vector centre is treated as "no camp placed".
            if (gm.RankCamp != null && gm.RankCamp.Center != Vector3.zero)
                Label(gm, r, center, half, gm.RankCamp.Center, L.T("Campo de Pruebas"), new Color(0.45f, 0.75f, 1f));
            if (gm.RankCamp != null && gm.RankCamp.Marked != null)
                Label(gm, r, center, half, gm.RankCamp.Marked.transform.position,
                    L.T("Bestia marcada"),
                    new Color(0.75f, 0.35f, 1f));
            for (int i = 0; i < gm.World.camps.Count; i++)
            {
                // Undiscovered camps show a generic name in grey instead of their real name and
                // colour.
                bool disc = CampSystem.State(gm.Profile, i).discovered;
                Label(gm, r, center, half, gm.World.camps[i], disc ? CampSystem.CampNames[i] : L.T("? Campamento"),
                    disc ? CampSystem.Colors[i] : Color.gray);
            }
            for (int i = 0; i < gm.World.ruins.Count; i++)
                Label(gm, r, center, half, gm.World.ruins[i], gm.World.ruinNames[i], new Color(0.85f, 0.6f, 1f));
            // Zonas de caza (encima del mapa): círculo y etiqueta con el rango que marca la banda.
            BeastData ab = gm.Profile.ActiveBeast;
            // The active beast's level sets the colour band of each zone circle and label, with
            // level 1 used when there is no beast.
            int lv = ab != null ? ab.level : 1;
            // If zones overlap under the pointer, the last matching zone in the list wins because
            // each match overwrites this variable.
            HuntZones.Zone hover = null;
            Vector2 mouse = Event.current.mousePosition;
            if (HuntZones.Instance != null)
                foreach (HuntZones.Zone z in HuntZones.Instance.Zones)
                {
                    Color bc = HuntZones.BandColor(z, lv);
                    if (ToMap(r, center, half, z.center, false, out Vector2 zp))
                    {
                        // Converts a 70-world-unit radius into pixels. For example, halfSize 1000
                        // on the 860 px map gives 70 / 1000 × 430 = 30.1 px.
                        float zr = 70f / half * r.width * 0.5f;
                        // GUI.color is saved and restored so the 25%-alpha tint does not leak into
                        // later drawing.
                        Color prev = GUI.color;
                        GUI.color = new Color(bc.r, bc.g, bc.b, 0.25f);
                        GUI.DrawTexture(new Rect(zp.x - zr, zp.y - zr, zr * 2, zr * 2), dot);
                        GUI.color = prev;
                        // Zona bajo el puntero.
                        if ((mouse - zp).sqrMagnitude < zr * zr)
                            hover = z;
                    }
                    // The zone label is placed even when the circle is off the map; Label itself
                    // drops points outside the square.
                    Label(gm, r, center, half, z.center, L.T("Caza Nv ") + z.min + "-" + z.max, bc);
                }
            for (int i = 0; i < 5; i++)
            {
                // Five portal slots are checked; each one is drawn only if the dungeon system
                // returns a position for it.
                if (gm.Dungeon != null && gm.Dungeon.PortalPos(i, out Vector3 dp))
                {
                    if (ToMap(r, center, half, dp, false, out Vector2 mp))
                        Dot(mp, 14f, new Color(0.8f, 0.4f, 1f));
                    // The star count shown is capped at 3, and no stars appear while the unlock
                    // value is 0.
                    int st = DungeonSystem.Unlocked(gm.Profile, i);
                    // The label is anchored 26 world units south of the portal so the dot stays
                    // visible above the text.
                    Label(gm, r, center, half, dp + new Vector3(0, 0, -26),
                        L.T("Mazmorra Nv ") + DungeonSystem.RecLevel[i] + (st > 0 ? " ★" + Mathf.Min(st, 3) : ""),
                        new Color(0.8f, 0.45f, 1f));
                }
            }
            if (WorldBossSystem.Instance != null)
            {
                for (int b = 0; b < WorldBossSystem.Bosses.Length; b++)
                    Label(gm, r, center, half, WorldBossSystem.Instance.Spot(b) + new Vector3(0, 0, 20),
                        L.T("Guarida: ") + WorldBossSystem.Bosses[b].name, new Color(0.85f, 0.45f, 1f));
                // The boss timer line sits 34 px below the map, between the legend at +8 and the
                // hover hint at +60.
                GUI.Label(new Rect(r.x, r.yMax + 34, r.width, 26),
                    UIKit.Col(WorldBossSystem.NextText() + L.T(" (sale cada hora en punto, 15 min)"), new Color(0.85f, 0.55f, 1f)), UIKit.Small);
            }
            // The player arrow is drawn after all labels, and only when the player is inside the
            // world square.
            if (ToMap(r, center, half, gm.PlayerPosition, false, out Vector2 pp)) DrawPlayer(gm, pp, 30f);
            if (hover != null)
            {
                Color bc = HuntZones.BandColor(hover, lv);
                string sp = ZoneSpecies(hover);
                // Fixed strings and the zone's properties together form the memo key, so the
                // tooltip is rebuilt only on a change of zone, level or species list.
                if (!hoverMemo.Is(hover.min, hover.max, lv, 0f, null, null, hover.name, sp))
                    hoverMemo.text = "<b>" + UIKit.Col(hover.name, bc) + "</b>\n" + UIKit.Col(L.T("Nivel ") + hover.min + "-" + hover.max, Color.gray)
                        + L.T("\nSalen: ") + sp + "\n" + UIKit.Col(L.T("Alfa de zona: reaparece cada 5 min · +25% créditos"), Color.gray);
                string txt = hoverMemo.text;
                // The tooltip height is measured at the 316 px text width and padded by 20, so the
                // box grows with the species list.
                GUIStyle infoS = UIKit.Variant(UIKit.Small, UIKit.Small.alignment, 0, -1, 1, 1);
                float bw = 340f, bh = infoS.CalcHeight(UIKit.TempContent(txt), bw - 24f) + 20f;
                float bx = mouse.x + 18, by = mouse.y + 18;
                // The box flips to the left and/or above the pointer when it would cross the map's
                // right or bottom edge.
                if (bx + bw > r.xMax) bx = mouse.x - bw - 18;
                if (by + bh > r.yMax) by = mouse.y - bh - 18;
                Rect box = new Rect(bx, by, bw, bh);
                UIKit.Fill(box, new Color(0, 0, 0, 0.85f));
                // A 4 px strip in the band colour marks the box's left edge.
                UIKit.Fill(new Rect(box.x, box.y, 4f, box.height), bc);
                GUI.Label(new Rect(box.x + 14, box.y + 10, bw - 24, bh - 20), txt, infoS);
            }
            else if (HuntZones.Instance != null)
            {
                if (mapHoverHintText == null)
                    mapHoverHintText = UIKit.Col(L.T("Pasa el cursor (o toca) una zona de caza para ver qué bestias salen ahí"), Color.gray);
                GUI.Label(new Rect(r.x, r.yMax + 60, r.width, 26), mapHoverHintText, UIKit.Small);
            }
            // The title and legend are built once; the same legend colours are used as the marker
            // dots.
            if (mapTitleText == null) mapTitleText = L.T("<b>MAPA</b>   ") + UIKit.Col(L.T("[M] cerrar"), Color.gray);
            GUI.Label(new Rect(r.x, r.y - 50, r.width, 44), mapTitleText, UIKit.Big);
            // Leyenda de los colores que se confunden a distancia.
            if (mapLegendText == null)
                mapLegendText = UIKit.Col("■", OwnBeastColor) + L.T(" tu bestia   ")
                    + UIKit.Col("■", EnemyColor) + L.T(" salvajes   ")
                    + UIKit.Col("■", GuardianColor) + L.T(" guardianes   ")
                    + UIKit.Col("■", GoalColor) + L.T(" objetivo   ") + UIKit.Col("■", new Color(1f, 0.4f, 0.1f)) + " lava";
            GUI.Label(new Rect(r.x, r.yMax + 8, r.width, 30), mapLegendText, UIKit.Small);
        }

        /// <summary>Etiqueta en un punto de mundo (escala según tamaño del objeto).</summary>
        void Label(GameManager gm, Rect r, Vector3 center, float half, Vector3 w, string text, Color col)
        {
            // Points outside the world square produce no label and take no space in the collision
            // list.
            if (!ToMap(r, center, half, w, false, out Vector2 p)) return;
            if (labelStyle == null)
                labelStyle = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleCenter, wordWrap = true,
                    clipping = TextClipping.Overflow };
            // Rectángulo medido del contenido, con wrap a 300.
            MapLabel ml;
            // The entry is rebuilt when it is missing or when the same text arrives with a
            // different colour; otherwise the stored measurements are reused.
            if (!labelCache.TryGetValue(text, out ml) || !ml.col.Equals(col))
            {
                // A colour-only change reuses the existing entry, so the count-based purge below
                // applies only to new texts.
                if (ml == null)
                {
                    // Tope de la cache: al llegar a 256 entradas se vacía.
                    if (labelCache.Count >= 256) labelCache.Clear();
                    ml = new MapLabel();
                    labelCache[text] = ml;
                }
                ml.col = col;
                ml.rich = "<b>" + UIKit.Col(text, col) + "</b>";
                float wmax = 0f;
                // Width is the widest bold line plus 14 px of padding, capped at 300. A longer
                // line wraps, and the height is then measured at that capped width.
                foreach (string line in text.Split('\n'))
                    wmax = Mathf.Max(wmax, labelStyle.CalcSize(UIKit.TempContent("<b>" + line + "</b>")).x);
                ml.width = Mathf.Min(wmax + 14f, 300f);
                ml.height = labelStyle.CalcHeight(UIKit.TempContent(ml.rich), ml.width) + 2f;
            }
            string txt = ml.rich;
            float bw = ml.width, bh = ml.height;
            // 9 posiciones candidatas; se queda la PRIMERA que no choca con otra etiqueta.
            float x = p.x - bw / 2;
            // Side offset that puts the box's near edge 12 px from the point. For example, with bw
            // = 100 and p.x = 400, x = 350 and x + xR = 412.
            float xR = 0.5f * bw + 12f;
            // The shared static array is refilled on each call and fully read before the method
            // returns.
            Vector2[] cand = tries;
            // Candidate order: below, further below, above, right, left, lower right, lower left,
            // two rows below, two rows above.
            cand[0] = new Vector2(x, p.y + 8);
            cand[1] = new Vector2(x, p.y + 10 + bh);
            cand[2] = new Vector2(x, p.y - bh - 10);
            cand[3] = new Vector2(x + xR, p.y - bh * 0.5f);
            cand[4] = new Vector2(x - xR, p.y - bh * 0.5f);
            cand[5] = new Vector2(x + xR, p.y + 8);
            cand[6] = new Vector2(x - xR, p.y + 8);
            cand[7] = new Vector2(x, p.y + 12 + 2f * bh);
            cand[8] = new Vector2(x, p.y - 2f * bh - 14);
            // If every candidate overlaps an existing label, the first candidate is used anyway
            // and the boxes overlap.
            Rect box = Fit(r, cand[0], bw, bh);
            foreach (Vector2 v in cand)
            {
                Rect cbox = Fit(r, v, bw, bh);
                bool ok = true;
                foreach (Rect o in placed) if (o.Overlaps(cbox)) { ok = false; break; }
                if (ok) { box = cbox; break; }
            }
            // The chosen box is recorded so that later labels in the same frame avoid it.
            placed.Add(box);
            // Fondo oscuro detrás: el texto de mapa siempre se ve sobre terreno de color.
            UIKit.Fill(box, new Color(0, 0, 0, 0.5f));
            GUI.Label(box, txt, labelStyle);
        }
        GUIStyle labelStyle;

        /// <summary>Tamaño y posición del recuadro de UNA etiqueta (para no encimarlas).</summary>
        static Rect Fit(Rect r, Vector2 pos, float w, float h)
            => new Rect(Mathf.Clamp(pos.x, r.x + 2, r.xMax - w - 2), Mathf.Clamp(pos.y, r.y + 2, r.yMax - h - 2), w, h);

        /// <summary>
        /// Holds the formatted rich-text label and its measured box; col lets a cached entry detect
        /// a colour change for the same text.
        /// </summary>
        sealed class MapLabel
        {
            // Etiqueta de mapa con su rectángulo MEDIDO (ficha ya formateada + ancho/alto
            // de colocación; se rehacen solo si cambió el nombre o el color).
            public Color col;
            public string rich;
            public float width, height;
        }

        // Scratch para evitar `new[]` por etiqueta por frame; el orden de los candidatos NO cambia.
        static readonly Vector2[] tries = new Vector2[9];

        /// <summary>
        /// Draw order is the stacking order: camps and ruins first, then beasts and ore, then event
        /// markers, with the mission waypoint last and therefore on top.
        /// </summary>
        void DrawMarkers(GameManager gm, Rect r, Vector3 center, float half, bool full)
        {
            // Base dot size is 10 px on the minimap and 14 px on the full map; every marker scales
            // from this value.
            float s = full ? 14f : 10f;
            // Misión: quien reparte (rojo) y tablón de misiones (acento).
            if (gm.Missions != null)
            {
                if (ToMap(r, center, half, gm.Missions.CommanderPos, false, out Vector2 cp))
                    Dot(cp, s * 0.8f, new Color(1f, 0.45f, 0.4f));
                if (ToMap(r, center, half, gm.Missions.BoardPos, false, out Vector2 bp))
                    Dot(bp, s * 0.8f, UIKit.Accent);
            }
            if (ToMap(r, center, half, gm.World.terminalPos, false, out Vector2 cp2)) Dot(cp2, s * 0.8f, UIKit.Cyan);
            for (int i = 0; i < gm.World.camps.Count; i++)
                if (ToMap(r, center, half, gm.World.camps[i], false, out Vector2 mp))
                    Dot(mp, s * 1.3f, CampSystem.State(gm.Profile, i).discovered ? CampSystem.Colors[i] : Color.gray);
            for (int i = 0; i < gm.World.ruins.Count; i++)
                if (ToMap(r, center, half, gm.World.ruins[i], false, out Vector2 mp))
                    Dot(mp, s * 1.2f, new Color(0.6f, 0.4f, 0.9f));
            // Bestias de mundo (rojo = enemigo, magenta = guardián). Las brillantes parpadean y
            // siempre se pegan al borde si quedan fuera; los guardianes solo en el mapa completo.
            if (gm.Spawner != null)
            {
                // Dead or destroyed creatures are skipped.
                foreach (var c in gm.Spawner.All())
                {
                    if (c == null || !c.IsAlive) continue;
                    bool hot = c.data != null && c.data.shiny;
                    // The flag reads as (elite and full map) or shiny, so shiny beasts stay pinned
                    // to the border in both views while guardians are pinned only on the full map.
                    if (ToMap(r, center, half, c.transform.position, c.elite && full || hot, out Vector2 mp))
                        Dot(mp, hot ? s * 1.4f * (1f + Mathf.Sin(Time.time * 6f) * 0.15f)
                            : c.elite ? s * 1.3f : s * 0.8f,
                            hot ? new Color(1f, 0.85f, 0.3f) : c.elite ? GuardianColor : EnemyColor);
                }
            }
            // Nodos de mineral: en el mini solo los cercanos; el prospector amplía el radio
            float oreR = Commander.OreMapRange(gm.Profile, GadgetSystem.Scanning);
            Vector3 pp = gm.PlayerPosition;
            foreach (var o in OreNode.All)
            {
                if (o == null || !o.IsAlive) continue;
                // Squared distances are compared, so no square root is needed per node.
                if (!full && (o.transform.position - pp).sqrMagnitude > oreR * oreR) continue;
                if (ToMap(r, center, half, o.transform.position, false, out Vector2 mp))
                    Dot(mp, s * 0.6f, BiomeMats.Colors[o.mat]);
            }
            // Eventos del mundo (encima)
            if (gm.Events != null && gm.Events.TryGetMarker(out Vector3 evw, out string evn, out Color evc)
                && ToMap(r, center, half, evw, true, out Vector2 evs))
                Dot(evs, s * 1.7f * (1f + Mathf.Sin(Time.time * 4f) * 0.12f), evc);
            if (gm.Races != null && gm.Races.TryGetMarker(out Vector3 raceM)
                && ToMap(r, center, half, raceM, true, out Vector2 rms))
                Dot(rms, s * 1.2f, new Color(0.3f, 1f, 0.5f));
            if (gm.Leviathan != null && gm.Leviathan.TryGetMarker(out Vector3 levM)
                && ToMap(r, center, half, levM, true, out Vector2 lvms))
                Dot(lvms, s * 2f * (1f + Mathf.Sin(Time.time * 4f) * 0.15f), new Color(0.35f, 0.75f, 1f));
            if (gm.Night != null && gm.Night.TryGetMarker(out Vector3 stM)
                && ToMap(r, center, half, stM, true, out Vector2 sms))
                Dot(sms, s * 1.5f * (1f + Mathf.Sin(Time.time * 5f) * 0.15f), new Color(0.75f, 0.4f, 1f));
            if (gm.Legendaries != null && gm.Legendaries.TryGetMarker(out Vector3 legM)
                && ToMap(r, center, half, legM, true, out Vector2 lms))
                Dot(lms, s * 1.6f * (1f + Mathf.Sin(Time.time * 6f) * 0.15f), new Color(1f, 0.85f, 0.3f));
            if (WorldBossSystem.Instance != null
                && WorldBossSystem.Instance.TryGetMarker(out Vector3 wbM)
                && ToMap(r, center, half, wbM, true, out Vector2 wbs))
                Dot(wbs, s * 2.2f * (1f + Mathf.Sin(Time.time * 4f) * 0.15f), new Color(0.85f, 0.3f, 1f)); // mundial: el marcador más grande
            // The rival owner string is returned but not used here.
            if (gm.Rivals != null && gm.Rivals.TryGetMarker(out Vector3 rvM, out string rvOw)
                && ToMap(r, center, half, rvM, true, out Vector2 rvs))
                Dot(rvs, s * 1.5f, new Color(1f, 0.55f, 0.2f)); // naranja rival
            // Compañeros aliados
            foreach (var cm in gm.Companions)
                if (cm != null && ToMap(r, center, half, cm.transform.position, true, out Vector2 cms))
                    Dot(cms, s * 1.0f, new Color(0.55f, 1f, 0.85f));
            // The deployed beast gets its own cyan dot only when the player is not piloting it;
            // while piloting, the arrow already marks that position.
            if (gm.Deployed != null && !gm.Piloting && ToMap(r, center, half, gm.Deployed.transform.position, true, out Vector2 dsp))
                Dot(dsp, s * 1.1f, OwnBeastColor);
            // Objetivo de misión, parpadeante
            if (gm.Missions != null && gm.Missions.TryGetWaypoint(out Vector3 wp, out _)
                && ToMap(r, center, half, wp, true, out Vector2 wp2))
            {
                float kk = 1f + Mathf.Sin(Time.time * 5f) * 0.15f;
                Dot(wp2, s * 1.6f * kk, GoalColor);
            }
        }

        static void Dot(Vector2 p, float size, Color c)
        {
            // The previous tint is restored after drawing so each Dot call leaves GUI.color
            // unchanged.
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(p.x - size / 2, p.y - size / 2, size, size), dot);
            GUI.color = prev;
        }

        void DrawPlayer(GameManager gm, Vector2 center, float size)
        {
            float yaw = 0f;
            // While piloting, the arrow follows the deployed beast's heading; otherwise it follows
            // the pilot's, and it stays at 0 (north) if neither exists.
            if (gm.Piloting && gm.Deployed != null) yaw = gm.Deployed.transform.eulerAngles.y;
            else if (gm.Pilot != null) yaw = gm.Pilot.transform.eulerAngles.y;
            Matrix4x4 prev = GUI.matrix;
            Color prevC = GUI.color;
            Vector3 c3 = new Vector3(center.x, center.y, 0);
            // Rotates about the arrow's centre (move to the centre, rotate, move back) and
            // composes with the existing GUI matrix. Because GUI y points down, a positive angle
            // turns clockwise, so yaw 90 (facing +X) points the arrow right.
            GUI.matrix = prev * Matrix4x4.TRS(c3, Quaternion.Euler(0, 0, yaw), Vector3.one) * Matrix4x4.TRS(-c3, Quaternion.identity, Vector3.one);
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(center.x - size / 2, center.y - size / 2, size, size), arrow);
            // The matrix is restored right away so no later drawing inherits the rotation.
            GUI.matrix = prev;
            GUI.color = prevC;
        }

        static bool ToMap(Rect r, Vector3 center, float half, Vector3 w, bool clampToEdge, out Vector2 p)
        {
            // Normalises the offset to −1..1 across the square; for example, on the minimap (half
            // = 170) a point 85 units east gives nx = 0.5.
            float nx = (w.x - center.x) / half;
            float nz = (w.z - center.z) / half;
            if (Mathf.Abs(nx) > 1f || Mathf.Abs(nz) > 1f)
            {
                if (!clampToEdge) { p = Vector2.zero; return false; }
                // Fuera del mapa: punto pegado al borde en esa dirección.
                float m = Mathf.Max(Mathf.Abs(nx), Mathf.Abs(nz));
                nx = nx / m * 0.94f;
                nz = nz / m * 0.94f;
            }
            // Z is subtracted because GUI y grows downward while north (+Z) is drawn at the top.
            p = new Vector2(r.center.x + nx * r.width * 0.5f, r.center.y - nz * r.height * 0.5f);
            return true;
        }
    }
}
