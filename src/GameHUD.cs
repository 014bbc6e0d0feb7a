/*
 * Draws the in-game heads-up display with Unity's immediate-mode GUI. This covers resources, a
 * compass strip, boss and enemy bars, the beast or pilot panel, mission tracking, a goal arrow, an
 * attacker arrow, prompts, speech, toasts and notices. OnGUI reads all state from
 * GameManager.Instance each event and calls the drawing methods in a fixed order. CollectPanels
 * first records this frame's interface boxes in the shared panels list. PushOut, OverPanel and
 * NoteGoal then test the world-space markers drawn afterwards against those boxes. Text that
 * changes rarely is cached in TextMemo objects or static strings and rebuilt only when its key
 * values change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>HUD con estilo sci-fi (paneles sobrios que no tapan la escena)
    /// e indicador de dirección hacia el objetivo de la misión.</summary>
    public class GameHUD : MonoBehaviour
    {
        /// <summary>
        /// Camera used to project world positions to the screen; fetched lazily from gm.Cam in
        /// OnGUI, and every world-anchored drawer returns early while it is still null.
        /// </summary>
        Camera cam;
        /// <summary>
        /// Localized strings that never change, built on first use and shared by all instances
        /// because they are static.
        /// </summary>
        static string pilotTitle;
        static string radioTitle;
        static string weakenedText;

        /// <summary>
        /// Floating status-text styles, created together on the first call to StatusPops that has
        /// pops to draw.
        /// </summary>
        GUIStyle popStyle;
        GUIStyle popBig;

        GUIStyle hintStyle;

        GUIStyle introName, introSub;
        /// <summary>
        /// Position and height of the recruitment card; OnGUI reuses them so toasts start 10 px
        /// below the card (58 + 110 + 10 = 178) while it is showing.
        /// </summary>
        const float IntroTop = 58, IntroHeight = 110;
        /// <summary>
        /// Metres above the waypoint at which the goal arrow is anchored on screen.
        /// </summary>
        const float GoalMarkHeight = 4f;

        void Awake()
        {
            // Turning off GUILayout makes Unity skip the Layout event for this script, so OnGUI
            // runs once per remaining event and only absolute-rect GUI calls may be used here.
            useGUILayout = false;
        }

        void OnGUI()
        {
            GameManager gm = GameManager.Instance;
            // Nothing is drawn without a profile, on the title screen, in photo mode or when the
            // video tour hides the HUD.
            if (gm == null || gm.Profile == null || gm.InTitle) return;
            if (PhotoMode.Active || VideoTour.NoHud) return;
            // El hangar tiene su propia pantalla completa: ninguna caja de la HUD se dibuja
            // encima mientras está abierto.
            if (gm.HangarOpen) return;

            // The camera reference is cached once found; it stays null until gm.Cam exists.
            if (cam == null && gm.Cam != null) cam = gm.Cam.GetComponent<Camera>();

            UIKit.Begin();
            // In Unity, scripts with a higher GUI.depth are drawn behind those with a lower one,
            // so other OnGUI overlays with a depth below 10 appear on top of this HUD.
            GUI.depth = 10;
            float W = UIKit.W, H = UIKit.H;
            // Clean mode (for captures) drops the chrome but keeps the banner for dungeons and
            // tower trials, enemy bars, status pops, speech, taming and toasts.
            bool clean = VideoTour.CleanHud;
            if (!clean)
            {
                Resources(gm);
                Compass(gm, W);
            }

            // The first active source wins, in this order: race, tower, sky, region, dungeon,
            // arena, defense, extreme weather, then world events. A race running inside a region
            // shows the race banner.
            string banner = (gm.Races != null && gm.Races.Active) ? gm.Races.Banner()
                : gm.InTower ? gm.Tower.Banner()
                : gm.InSky ? gm.Sky.Banner()
                : gm.InRegion ? gm.Region.Banner()
                : gm.InDungeon ? gm.Dungeon.Banner()
                : gm.InArena ? gm.Arena.Banner()
                : (gm.Defense != null && gm.Defense.Active) ? gm.Defense.Banner()
                : (ExtremeWeather.Instance != null && ExtremeWeather.Instance.Active) ? ExtremeWeather.Instance.Banner()
                : gm.Events != null ? gm.Events.Banner() : null;
            // En la captura limpia no se dice «grieta de anomalía» ni datos de la carrera: eso
            // son del juego, no de la escena en curso.
            if (clean && !gm.InDungeon && !(gm.InTower && gm.Tower.InTrial)) banner = null;
            // The banner sits in an 840×30 strip at y 92, just below the compass, centred on the
            // screen.
            if (!string.IsNullOrEmpty(banner) && !gm.HangarOpen)
            {
                GUIStyle big = UIKit.Variant(UIKit.Small, TextAnchor.MiddleCenter);
                UIKit.Fill(new Rect(W / 2 - 420, 92, 840, 30), new Color(0, 0, 0, 0.55f));
                GUI.Label(new Rect(W / 2 - 420, 92, 840, 30), banner, big);
            }
            // All three boss bars use the same strip at y 128. If more than one boss is within
            // range, the later call draws over the earlier one.
            TitanBar(gm, W);
            LeviathanBar(gm, W);
            VillainBar(gm, W);

            // While a dialog is open, only the banner, the boss bars and the toasts are drawn.
            if (!gm.HangarOpen && !gm.DialogOpen)
            {
                // Los recuadros de este fotograma se anotan antes de dibujar nada: las flechas
                // y las barras de enemigos se apartan de las cajas de ESTE fotograma.
                CollectPanels(gm, W, H, clean);
                // GoalArrow must run before HurtMarker. It sets goalAttackerFrame, and HurtMarker
                // checks that value to give way when the mission goal is the attacker itself.
                if (!clean) { Tracker(gm); GoalArrow(gm, W, H); }
                // EnemyBars runs after GoalArrow and stamps hurtSeenFrame. GoalArrow therefore
                // sees the value from the previous frame, which is why it accepts frameCount - 1.
                EnemyBars(gm);
                // En los planos sin HUD tampoco rodea nada: es el marcador de «¡te ataca!»
                // y rompía el encuadre del único combate de la captura.
                if (!clean) HurtMarker(gm, W, H);
                StatusPops();
                if (!clean) NpcLabels(gm);
                if (!clean)
                {
                    // The condition must match the one in CollectPanels, or the reserved rect
                    // would not match the drawn panel.
                    if (gm.Piloting && gm.Deployed != null) BeastPanel(gm.Deployed, H);
                    else PilotPanel(gm, H);
                }

                // The crosshair appears only while piloting with the mouse captured or touch
                // controls on.
                if (!clean && gm.Piloting && (Cursor.lockState == CursorLockMode.Locked || TouchControls.Active))
                    Crosshair(gm, W, H);
                if (!clean && !string.IsNullOrEmpty(gm.Prompt))
                {
                    // The prompt box is sized to its text plus 40 px and centred 200 px above the
                    // bottom edge.
                    Vector2 promptSize = UIKit.Prompt.CalcSize(UIKit.TempContent(gm.Prompt));
                    float promptW = promptSize.x + 40;
                    GUI.Label(new Rect((W - promptW) / 2f, H - 200f, promptW, 44f), gm.Prompt, UIKit.Prompt);
                }
                // Speech fades itself out as SpeechUntil approaches; once the time passes it is
                // simply not called.
                if (Time.time < gm.SpeechUntil) Speech(gm, W, H);
                if (gm.TameTarget != null) TameBar(gm, W, H);
                if (!clean) CompanionPanel(gm, H);
                // The F1 hint is replaced by the full help panel while ShowHelp is set.
                if (gm.ShowHelp) Help(W);
                else if (!clean) HelpHint(W);
                if (!clean && gm.IntroBeast != null && !gm.Piloting && Time.time < gm.IntroUntil) BeastIntro(gm, W, H);
                if (!clean && Time.time < gm.BigUntil && !string.IsNullOrEmpty(gm.BigTitle)) BigNotice(gm, W, H);

                // When the cursor is free (and not on touch or the map), a prompt asks for a click
                // to return to the game.
                if (Cursor.lockState != CursorLockMode.Locked && !TouchControls.Active && !gm.ShowMap)
                    GUI.Label(new Rect(W / 2 - 260, H / 2 + 60, 520, 40), L.T("Haz clic para volver al juego"), UIKit.Prompt);
            }

            // Toasts are drawn even when a dialog is open. They start at y 110, or below the
            // recruitment card while it shows.
            DrawToasts(gm, W, !clean && IntroShowing(gm) ? IntroTop + IntroHeight + 10 : 110);
        }

        /// <summary>
        /// One memo per resource slot (credits, fragments, cores), indexed by ResourceItem's slot
        /// argument.
        /// </summary>
        readonly TextMemo[] resMemo = { new TextMemo(), new TextMemo(), new TextMemo() };
        readonly TextMemo scrapMemo = new TextMemo(), matsMemo = new TextMemo(),
            rankMemo = new TextMemo(), titleMemo = new TextMemo();

        /// <summary>
        /// Fills the top-left panel. The panel holds three resource counters in a row, scrap and
        /// kills at y 80, biome materials at y 106, rank and title at y 144, and the gadget line at
        /// y 168.
        /// </summary>
        void Resources(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            GUI.Box(new Rect(20, 20, 470, 120), GUIContent.none, UIKit.Panel);
            float x = 34f;
            float y = 28f;
            ResourceItem(ref x, y, "icono_creditos", p.credits, UIKit.Accent, L.T("Créditos"), 0);
            ResourceItem(ref x, y, "icono_fragmento", p.fragments, UIKit.Cyan, L.T("Fragmentos"), 1);
            ResourceItem(ref x, y, "icono_nucleo", p.ancientCores, new Color(0.8f, 0.5f, 1f), L.T("Núcleos"), 2);

            // Scrap and kill counts are the memo key, so the coloured string is rebuilt only when
            // one of them changes.
            if (!scrapMemo.Is(p.scrap, p.kills, 0, 0, null, null, null, null))
                scrapMemo.text = UIKit.Col(L.T("Chatarra "), new Color(0.85f, 0.7f, 0.5f)) +
                    "<b>" + p.scrap + "</b>    " + UIKit.Col(L.T("Derribos "), Color.gray) + p.kills;
            GUI.Label(new Rect(34f, 80f, 450f, 26f), scrapMemo.text, UIKit.Small);

            // The three biome material counts key this memo; the line itself comes from
            // BiomeMats.Inline.
            if (!matsMemo.Is(BiomeMats.Get(p, 0), BiomeMats.Get(p, 1), BiomeMats.Get(p, 2), 0, null, null, null, null))
                matsMemo.text = BiomeMats.Inline(p);
            GUI.Label(new Rect(34f, 106f, 450f, 26f), matsMemo.text, UIKit.Small);
            // The gadget line is rebuilt every frame because it carries the live scan countdown.
            // It is drawn only when the result is not empty.
            if (GadgetSystem.Instance != null)
            {
                string gad = GadgetSystem.Instance.HudText(p);
                // El modo del dron sólo se enseña a quien ya tiene dron.
                if (DroneSystem.Level(p) > 0)
                    gad += "<b>B</b> " + UIKit.Col(L.T("Dron: ") + DroneSystem.ModeNames[(int)DroneSystem.CurrentMode(p)],
                        new Color(0.3f, 1f, 0.8f)) + "   ";
                // The scan countdown is rounded up, so 2.1 s left shows as "3s".
                if (GadgetSystem.Scanning)
                    gad = UIKit.Col(L.T("ESCANEANDO ") + Mathf.CeilToInt(GadgetSystem.Instance.ScanUntil - Time.time) + "s   ", UIKit.Cyan) + gad;
                if (gad != "") GUI.Label(new Rect(20, 168, 700, 24), gad, UIKit.Small);
            }
            // Insignia at x 22 and the rank name at x 62. The name is rebuilt when the rank value
            // changes.
            Ranks.DrawInsignia(new Rect(22, 146, 34, 20), p);
            if (!rankMemo.Is(Ranks.Rank(p), 0, 0, 0, null, null, null, null))
                rankMemo.text = UIKit.Col(Ranks.Name(p), Ranks.ColorOf(p));
            GUI.Label(new Rect(62, 144, 200, 24), rankMemo.text, UIKit.Small);
            if (!string.IsNullOrEmpty(p.title))
            {
                // The title is the only key, so the coloured «title» string is rebuilt only when
                // the player's title changes.
                if (!titleMemo.Is(0, 0, 0, 0, null, null, p.title, null))
                    titleMemo.text = UIKit.Col("« " + L.T(p.title) + " »", MiniMap.GoalColor);
                GUI.Label(new Rect(210f, 144f, 280f, 24f), titleMemo.text,
                    UIKit.Variant(UIKit.Small, TextAnchor.MiddleCenter));
            }
        }

        /// <summary>
        /// Draws one counter and advances x by 150 px, so the three items start at x 34, 184 and
        /// 334. When the art exists it shows icon plus number; otherwise it shows a coloured label
        /// plus number.
        /// </summary>
        void ResourceItem(ref float x, float y, string icon, int value, Color c, string fallback, int slot)
        {
            Texture2D tex = ArtLibrary.Get(icon);
            TextMemo memo = resMemo[slot];
            if (tex != null)
            {
                // The second key (1 here, 0 in the fallback) keeps the two formats apart, so
                // switching between icon and fallback forces a rebuild even when the value is
                // unchanged.
                if (!memo.Is(value, 1, 0, 0, null, null, null, null))
                    memo.text = "<b>" + value + "</b>";
                UIKit.Icon(new Rect(x, y, 44, 44), tex);
                GUI.Label(new Rect(x + 50, y + 8, 90, 30), memo.text, UIKit.Big);
                x += 150;
                return;
            }
            if (!memo.Is(value, 0, 0, 0, null, null, null, null))
                memo.text = UIKit.Col(fallback + " ", c) + "<b>" + value + "</b>";
            GUI.Label(new Rect(x, y + 8, 150, 30), memo.text, UIKit.Label);
            x += 150;
        }

        /// <summary>
        /// Draws a 640 px strip centred at the top that spans ±80° around the camera yaw. It holds
        /// ticks every 15°, letters at the four cardinal degrees, one Marker per point of interest
        /// and a centre needle drawn last so it sits over everything.
        /// </summary>
        void Compass(GameManager gm, float W)
        {
            if (gm.Cam == null) return;
            float cw = 640f, cx = (W - cw) / 2f, cy = 20f;
            UIKit.Fill(new Rect(cx, cy, cw, 34), new Color(0f, 0f, 0f, 0.5f));
            float yaw = gm.Cam.Yaw;

            // Only ticks within 80° of the yaw are drawn. Mathf.DeltaAngle gives the signed
            // shortest difference, so wrapping past 0/360 works.
            for (int d = 0; d < 360; d += 15)
            {
                float rel = Mathf.DeltaAngle(yaw, d);
                if (Mathf.Abs(rel) > 80f) continue;
                // Linear mapping from relative angle to x. For rel = 40, px = cx + 320 + 40/80 ×
                // 320 = cx + 480, three quarters of the way across.
                float px = cx + cw / 2f + rel / 80f * (cw / 2f);
                string main = d == 0 ? "<b>N</b>" : d == 90 ? "<b>E</b>" : d == 180 ? "<b>S</b>" : d == 270 ? "<b>O</b>" : null;
                if (main != null)
                    GUI.Label(new Rect(px - 15, cy + 2, 30, 30), main, UIKit.Center);
                else
                    UIKit.Fill(new Rect(px - 1, cy + 22, 2, 8), new Color(1, 1, 1, 0.5f));
            }

            Vector3 p = gm.PlayerPosition;
            // The hangar and every ruin are always marked. A ruin gets the guardian suffix while
            // the spawner reports a guardian for that index.
            Marker(gm, cx, cw, cy, yaw, p, gm.World.terminalPos, L.T("Hangar"), UIKit.Cyan);
            for (int i = 0; i < gm.World.ruins.Count; i++)
            {
                bool guarded = gm.Spawner != null && gm.Spawner.Guardian(i) != null;
                Marker(gm, cx, cw, cy, yaw, p, gm.World.ruins[i], gm.World.ruinNames[i] + (guarded ? L.T(" [Guardián]") : ""), new Color(0.8f, 0.5f, 1f));
            }

            // Mission waypoint and event marker appear only when their systems report one through
            // TryGetWaypoint / TryGetMarker.
            if (gm.Missions != null && gm.Missions.TryGetWaypoint(out Vector3 wp, out string wpName))
                Marker(gm, cx, cw, cy, yaw, p, wp, "» " + wpName, MiniMap.GoalColor);

            if (gm.Events != null && gm.Events.TryGetMarker(out Vector3 em, out string en, out Color ec))
                Marker(gm, cx, cw, cy, yaw, p, em, "! " + en, ec);
            for (int i = 0; i < gm.World.camps.Count; i++)
            {
                // Camps are marked only once the profile records them as discovered.
                if (!CampSystem.State(gm.Profile, i).discovered) continue;
                Marker(gm, cx, cw, cy, yaw, p, gm.World.camps[i], CampSystem.Factions[i], CampSystem.Colors[i]);
            }
            if (gm.Defense != null && gm.Defense.TryGetMarker(gm, out Vector3 dm))
                Marker(gm, cx, cw, cy, yaw, p, dm, L.T("¡Defensa!"), new Color(1f, 0.45f, 0.2f));
            if (gm.Races != null && gm.Races.TryGetMarker(out Vector3 rm))
                Marker(gm, cx, cw, cy, yaw, p, rm, L.T("Aro"), new Color(0.3f, 1f, 0.5f));
            if (gm.Leviathan != null && gm.Leviathan.TryGetMarker(out Vector3 lm))
                Marker(gm, cx, cw, cy, yaw, p, lm, L.T("LEVIATÁN"), new Color(0.35f, 0.75f, 1f));
            if (ExtremeWeather.Instance != null && ExtremeWeather.Instance.TryGetMarker(gm, out Vector3 ws))
                Marker(gm, cx, cw, cy, yaw, p, ws, L.T("Fragmento estelar"), new Color(0.75f, 0.85f, 1f));
            if (gm.Night != null && gm.Night.TryGetMarker(out Vector3 nlV))
                Marker(gm, cx, cw, cy, yaw, p, nlV, L.T("ALFA NOCTURNO"), new Color(0.75f, 0.4f, 1f));
            if (gm.Legendaries != null && gm.Legendaries.TryGetMarker(out Vector3 legV))
                Marker(gm, cx, cw, cy, yaw, p, legV, L.T("LEGENDARIA"), new Color(1f, 0.85f, 0.3f));
            if (gm.Rivals != null && gm.Rivals.TryGetMarker(out Vector3 rvV, out string rvN))
                Marker(gm, cx, cw, cy, yaw, p, rvV, "VS " + rvN, new Color(1f, 0.55f, 0.2f));

            // aguja de frente
            UIKit.Fill(new Rect(cx + cw / 2 - 1, cy, 2, 34), UIKit.Accent);
        }

        /// <summary>
        /// Places one coloured square on the compass strip for a world point, with a name and
        /// distance label below it while the point lies inside the strip's ±80° view.
        /// </summary>
        void Marker(GameManager gm, float x0, float width, float y, float yaw, Vector3 from, Vector3 to, string name, Color c)
        {
            Vector3 planarDir = to - from;
            // Heading measured from +Z toward +X in degrees, on the same scale the ticks use. A
            // target 10 m along +X and 10 m along +Z gives 45°, drawn 45/80 × 320 = 180 px right
            // of centre.
            float markerAngle = Mathf.Atan2(planarDir.x, planarDir.z) * Mathf.Rad2Deg;
            float rel = Mathf.DeltaAngle(yaw, markerAngle);
            // The square is clamped to the strip edge so an out-of-view target still shows which
            // side to turn toward.
            float clamped = Mathf.Clamp(rel, -80f, 80f);
            float px = x0 + width / 2f + clamped / 80f * (width / 2f);
            UIKit.Fill(new Rect(px - 5, y + 30f, 10, 10), c);
            // Distance ignores height: only the X and Z components count. The example target above
            // reads "14m".
            float distance = new Vector2(planarDir.x, planarDir.z).magnitude;
            // The label uses the unclamped angle, so edge-pinned squares carry no text.
            if (Mathf.Abs(rel) <= 80f)
                GUI.Label(new Rect(px - 90, y + 40f, 180, 24), UIKit.Col(name + " " + Mathf.RoundToInt(distance) + "m", c),
                    UIKit.Variant(UIKit.Small, TextAnchor.MiddleCenter));
        }

        // ---------------- panel de tu bestia ----------------
        // Los textos que cambian cada fotograma se guardan y se rehacen sólo cuando cambia su
        // número o su estado: reconstruirlos fotograma a fotograma trazaba miles de glifos.
        readonly TextMemo
            beastHeadMemo = new TextMemo(), xpMemo = new TextMemo(), hpMemo = new TextMemo(),
            energyMemo = new TextMemo(), syncMemo = new TextMemo(),
            extraMemo = new TextMemo(), extraDashMemo = new TextMemo(),
            pilotHpMemo = new TextMemo(), pilotBeastMemo = new TextMemo(),
            titanMemo = new TextMemo(), titanHpMemo = new TextMemo(),
            leviMemo = new TextMemo(), leviHpMemo = new TextMemo(),
            villainMemo = new TextMemo(), villainHpMemo = new TextMemo();
        /// <summary>
        /// One memo per ability row, plus slotsMemo for the joined line, so only the row that
        /// changed is re-formatted.
        /// </summary>
        readonly TextMemo[] slotMemo = { new TextMemo(), new TextMemo(), new TextMemo() };
        readonly TextMemo slotsMemo = new TextMemo();
        /// <summary>
        /// Key labels for ability rows 0, 1 and 2.
        /// </summary>
        static readonly string[] abilityKeys = { "Q", "3", "4" };
        // Los nombres de los enemigos (el prefijo lo decide su estado) se memorizan por
        // bestia vista: concatenarlos por cada enemigo cada fotograma generaba basura
        // justo en pleno combate.
        readonly Dictionary<BeastController, TextMemo> enemyNames = new Dictionary<BeastController, TextMemo>();

        /// <summary>
        /// Draws the 440×280 panel for the piloted beast. From the top down it holds the name and
        /// level header with the weapon icon, then the XP, health, energy and sync bars, the
        /// ability row, the overdrive/combo line, and the weapon/status line with the dash state.
        /// </summary>
        void BeastPanel(BeastController b, float H)
        {
            BeastData d = b.data; BeastStats s = b.stats;
            Rect r = new Rect(20f, H - 300f, 440f, 280f);
            GUI.Box(r, GUIContent.none, UIKit.Panel);
            float x = r.x + 16f, y = r.y + 10f, w = r.width - 32f;

            int maxLevel = Progression.MaxLevel(d);
            string beastName = d.DisplayName;
            // The header is keyed on level, max level, display name and species animal.
            if (!beastHeadMemo.Is(d.level, maxLevel, 0, 0, null, null, beastName, b.species.animal))
                beastHeadMemo.text = "<b>" + beastName + "</b>  " +
                    UIKit.Col(b.species.animal + L.T(" · Nv ") + d.level + "/" + maxLevel, Color.gray);
            GUI.Label(new Rect(x, y, w - 60, 32), beastHeadMemo.text, UIKit.Big);
            // The shield icon goes 54 px above the panel's top edge, above the weapon icon.
            UIKit.Icon(new Rect(r.xMax - 64, r.y + 6, 50, 50), ArtLibrary.WeaponIcon(s.weapon.weaponType));
            if (b.ShieldActive)
                UIKit.Icon(new Rect(r.xMax - 64, r.y - 54, 50, 50), ArtLibrary.Get("icono_escudo"));
            y += 36;

            // XP bar fill is xp / XpToNext(level). At or above max level the bar is full and the
            // label shows the capped-core text instead of numbers.
            float xpNeed = Progression.XpToNext(d.level);
            string xpText = L.T("Núcleo al límite");
            if (d.level < maxLevel)
            {
                int xpNow = Mathf.RoundToInt(d.xp);
                int xpNeedInt = Mathf.RoundToInt(xpNeed);
                if (!xpMemo.Is(xpNow, xpNeedInt, 0, 0, null, null, null, null))
                    xpMemo.text = "XP " + xpNow + "/" + xpNeedInt;
                xpText = xpMemo.text;
            }
            UIKit.Bar(new Rect(x, y, w, 14f), d.level >= maxLevel ? 1f : d.xp / xpNeed, new Color(0.6f, 0.4f, 1f), xpText);
            y += 22;

            // Health is rounded up, so 0.2 hp still reads as 1 while the beast is alive.
            int hpNow = Mathf.CeilToInt(b.hp);
            int hpMax = Mathf.CeilToInt(s.maxHp);
            if (!hpMemo.Is(hpNow, hpMax, 0, 0, null, null, null, null))
                hpMemo.text = L.T("Vida ") + hpNow + "/" + hpMax;
            UIKit.Bar(new Rect(x, y, w, 24f), b.hp / s.maxHp, new Color(0.3f, 0.85f, 0.35f), hpMemo.text);
            y += 30;

            int energyNow = Mathf.RoundToInt(b.energy);
            if (!energyMemo.Is(energyNow, 0, 0, 0, null, null, null, null))
                energyMemo.text = L.T("Energía ") + energyNow;
            UIKit.Bar(new Rect(x, y, w, 20f), b.energy / s.maxEnergy, UIKit.Cyan, energyMemo.text);
            y += 26;

            Texture2D syncIcon = ArtLibrary.Get("icono_sincronia");
            if (syncIcon != null) { UIKit.Icon(new Rect(x, y - 2, 24, 24), syncIcon); x += 28; w -= 28; }
            Rect syncRect = new Rect(x, y, w, 20f);
            if (!syncMemo.Is(0, 0, 0, d.sync, null, null, null, null))
                syncMemo.text = L.T("Sincronía ") + d.sync.ToString("F1") + "%";
            UIKit.Bar(syncRect, d.sync / 100f, new Color(1f, 0.8f, 0.2f), syncMemo.text);
            // A white mark at the half-way point of the sync bar, i.e. 50% sync.
            UIKit.Fill(new Rect(syncRect.x + syncRect.width * 0.5f - 1f, syncRect.y, 2, syncRect.height), Color.white);
            if (syncIcon != null) { x -= 28; w += 28; }
            y += 30;

            string[] keys = abilityKeys;
            // Compuesto del estado de cada hueco (desbloqueado + enfriamiento + nombre): se
            // rehace sólo al cambiar, no cada fotograma.
            string s0 = null, s1 = null, s2 = null;
            // Rows with no ability are skipped and leave their slot string null; locked rows show
            // a grey dash, cooling rows show whole seconds, ready rows show green.
            for (int row = 0; row < 3; row++)
            {
                AbilityDef a = b.SlotAbility(row);
                if (a == null) continue;
                bool unlocked = b.SlotUnlocked(row);
                float cd = unlocked ? b.SlotCooldown(row) : 0f;
                TextMemo memo = slotMemo[row];
                // Key: unlocked flag, the raw cooldown value and the ability name.
                if (!memo.Is(unlocked ? 1 : 0, 0, 0, cd, null, null, a.name, null))
                {
                    // Names over 14 characters are cut to 13 plus a dot. A 16-character name
                    // becomes 14 characters.
                    string an = a.name.Length > 14 ? a.name.Substring(0, 13) + "." : a.name;
                    memo.text = !unlocked ? UIKit.Col("[" + keys[row] + "] " + an + " —", Color.gray)
                        : cd > 0 ? "[" + keys[row] + "] " + an + " " + cd.ToString("F0") + "s"
                        : UIKit.Col("[" + keys[row] + "] " + an, new Color(0.5f, 1f, 0.5f));
                }
                if (row == 0) s0 = memo.text;
                else if (row == 1) s1 = memo.text;
                else s2 = memo.text;
            }
            // The joined line is rebuilt only when one of the three row strings changes. Rows are
            // separated by two spaces, and a null row is left out.
            if (!slotsMemo.Is(0, 0, 0, 0, s0, s1, s2, null))
            {
                string sl = "";
                if (s0 != null) sl += s0;
                if (s1 != null) sl += "  " + s1;
                if (s2 != null) sl += "  " + s2;
                slotsMemo.text = sl;
            }
            GUI.Label(new Rect(x, y, w + 20, 24), slotsMemo.text, UIKit.Small);
            y += 24;

            string ultName = BeastController.UltimateName(b.species.id);
            GameManager gmC = GameManager.Instance;
            string overText;
            // Overdrive states are checked in order: locked until sync reaches 100%, then active
            // with time left, then cooling down, then ready.
            if (!b.OverdriveUnlocked) overText = UIKit.Col("[R] " + ultName + L.T(" — bloqueado (sinc. 100%)"), Color.gray);
            else if (b.OverdriveTime > 0) overText = UIKit.Col(L.T("[R] SOBRECARGA ACTIVA ") + b.OverdriveTime.ToString("F1") + " s", UIKit.Accent);
            else if (b.OverdriveCooldown > 0) overText = "[R] " + ultName + " — " + Mathf.CeilToInt(b.OverdriveCooldown) + " s";
            else overText = UIKit.Col("[R] " + ultName + L.T(" — LISTO"), new Color(0.5f, 1f, 0.5f));
            if (gmC != null)
            {
                // A returned partner means the combo is ready now; otherwise a pending
                // ComboReadyAt shows a grey countdown.
                BeastController ally = BeastController.ComboPartner(gmC, out _);
                if (ally != null)
                    overText += "   " + UIKit.Col("[H] " + BeastController.ComboName(BeastController.ArchetypeOf(b.species.id), BeastController.ArchetypeOf(ally.species.id)) + L.T(" LISTO"), MiniMap.GoalColor);
                else if (Time.time < BeastController.ComboReadyAt)
                    overText += "   " + UIKit.Col("[H] " + Mathf.CeilToInt(BeastController.ComboReadyAt - Time.time) + " s", Color.gray);
            }
            // The charge shows only above 5% and turns gold at full charge. A value of 0.47 reads
            // "47%".
            if (b.MeleeCharge > 0.05f)
                overText += "   " + UIKit.Col(L.T("[C] carga ") + Mathf.RoundToInt(b.MeleeCharge * 100) + "%",
                    b.MeleeCharge >= 1 ? MiniMap.GoalColor : Color.gray);
            GUI.Label(new Rect(x, y, w, 24), overText, UIKit.Small);
            y += 24;

            bool dual = b.HasSecondWeapon;
            PartDef w2 = dual ? s.weapon2 : null;
            int active = b.ActiveWeapon;
            int pts = Talents.Available(d);
            // El texto sólo depende de estos valores: mientras no cambian no se formatea nada
            // cada fotograma. El del dash cambia a menudo y se añade aparte, con su propia memoria.
            int mask = (dual ? 1 : 0) | (w2 != null ? 2 : 0) | (b.FuryActive ? 4 : 0)
                | (s.Overweight ? 8 : 0) | (b.ShieldActive ? 16 : 0) | (b.Blocking ? 32 : 0)
                | (b.HomeTerrain ? 64 : 0);
            // The mask packs seven on/off states into one int key. Together with the active
            // weapon, talent points, speed and both weapon names, it decides when the line is
            // rebuilt.
            if (!extraMemo.Is(active, pts, mask, s.speed, null, null, s.weapon.name,
                w2 != null ? w2.name : null))
            {
                string extra;
                if (dual)
                {
                    Color activeCol = MiniMap.GoalColor, gray = Color.gray;
                    // In dual mode, with active 0, [1] shows stats.weapon and [2] shows weapon2.
                    // With active 1 the names swap places. The active slot is always gold.
                    string l1 = "[1] " + (active == 0 ? s.weapon.name : (w2 != null ? w2.name : "-"));
                    string l2 = "[2] " + (active == 1 ? s.weapon.name : (w2 != null ? w2.name : "-"));
                    extra = UIKit.Col(l1, active == 0 ? activeCol : gray) + "  " +
                        UIKit.Col(l2, active == 1 ? activeCol : gray) + L.T("   Vel ") + s.speed.ToString("F1");
                }
                else extra = s.weapon.name + L.T("   Vel ") + s.speed.ToString("F1") + " m/s";
                // Talent points get a plural "s" for any count other than one.
                if (pts > 0) extra += "   " + UIKit.Col(pts + L.T(" pto") + (pts == 1 ? "" : "s") + L.T(" talento"), MiniMap.GoalColor);
                if (b.FuryActive) extra += "   " + UIKit.Col(L.T("FURIA"), new Color(1f, 0.35f, 0.25f));
                if (s.Overweight) extra += "   " + UIKit.Col(L.T("SOBREPESO"), new Color(1f, 0.4f, 0.3f));
                if (b.ShieldActive) extra += "   " + UIKit.Col(L.T("ESCUDO"), UIKit.Cyan);
                if (b.Blocking) extra += "   " + UIKit.Col(L.T("BLOQUEO"), UIKit.Cyan);
                if (b.HomeTerrain) extra += "   " + UIKit.Col(L.T("EN SU TERRENO"), new Color(0.55f, 1f, 0.55f));
                extraMemo.text = extra;
            }
            // While the dash cools down, the line is concatenated every frame with the remaining
            // seconds. Once it is ready, extraDashMemo caches the line with a green "Dash", keyed
            // on extraMemo's text.
            float dodgeLeft = b.DodgeCooldownLeft;
            GUI.Label(new Rect(x, y, w, 24), dodgeLeft > 0 ? extraMemo.text + "   " + UIKit.Col(L.T("Dash ") + dodgeLeft.ToString("F1") + "s", Color.gray)
                : extraDashMemo.Is(0, 0, 0, 0, null, null, extraMemo.text, null) ? extraDashMemo.text
                : extraDashMemo.text = extraMemo.text + "   " + UIKit.Col(L.T("Dash"), new Color(0.5f, 1f, 0.5f)), UIKit.Small);
        }

        /// <summary>
        /// Draws the on-foot panel with an optional portrait, a health bar and a line saying which
        /// beast is deployed and how to summon it.
        /// </summary>
        void PilotPanel(GameManager gm, float H)
        {
            PilotController p = gm.Pilot;
            if (p == null) return;
            // The height is 110, the same as the pilot rect reserved in
            // CollectPanels; the two must stay in step.
            Rect r = new Rect(20f, H - 130f, 480f, 110f);
            GUI.Box(r, GUIContent.none, UIKit.Panel);
            float x = r.x + 16;
            Texture2D retrato = ArtLibrary.Get("piloto_retrato");
            // With a portrait, the text column starts 14 px right of it; without one it starts 16
            // px into the panel.
            if (retrato != null)
            {
                Rect rr = new Rect(r.x + 12f, r.y + 12f, 86f, 86f);
                UIKit.Fill(new Rect(rr.x - 2, rr.y - 2, rr.width + 4, rr.height + 4), UIKit.Accent);
                UIKit.Image(rr, retrato, 1f, true);
                x = rr.xMax + 14f;
            }
            float w = r.xMax - x - 14f;
            // The title is fixed, so it is built once and stored in the static field.
            if (pilotTitle == null)
                pilotTitle = L.T("<b>Piloto</b>  ") + UIKit.Col(L.T("a pie"), Color.gray);
            GUI.Label(new Rect(x, r.y + 8, w, 30f), pilotTitle, UIKit.Big);
            int pilotHp = Mathf.CeilToInt(p.hp);
            if (!pilotHpMemo.Is(pilotHp, 0, 0, 0, null, null, null, null))
                pilotHpMemo.text = L.T("Vida ") + pilotHp;
            UIKit.Bar(new Rect(x, r.y + 46, w, 22f), p.hp / p.maxHp, new Color(0.9f, 0.35f, 0.3f), pilotHpMemo.text);
            string summ = L.T("Sin bestia desplegada");
            // The summary names the deployed beast; the memo is keyed on its display name.
            if (gm.Deployed != null)
            {
                string depName = gm.Deployed.data.DisplayName;
                if (!pilotBeastMemo.Is(0, 0, 0, 0, null, null, depName, null))
                    pilotBeastMemo.text = depName + L.T(" desplegada  ·  [C] invocar");
                summ = pilotBeastMemo.text;
            }
            GUI.Label(new Rect(x, r.y + 74, w, 24f), summ, UIKit.Small);
        }

        /// <summary>
        /// Draws the pilot's radio message in an 820×116 box above the bottom panels. The portrait
        /// changes to a smiling one when SpeechHappy is set.
        /// </summary>
        void Speech(GameManager gm, float W, float H)
        {
            // Alpha is (time left) × 2, so the box fades over its last half-second. With 0.25 s
            // left it is drawn at 0.5 opacity.
            float alpha = Mathf.Clamp01((gm.SpeechUntil - Time.time) * 2f);
            Color prev = GUI.color;
            GUI.color = new Color(1, 1, 1, alpha);
            Rect r = new Rect((W - 820f) / 2f, H - 330f, 820f, 116f);
            GUI.Box(r, GUIContent.none, UIKit.Panel);
            UIKit.Fill(new Rect(r.x, r.y, 4f, r.height), UIKit.Cyan);
            Texture2D tex = ArtLibrary.Get(gm.SpeechHappy ? "piloto_sonrisa" : "piloto_retrato");
            float tx = r.x + 18;
            if (tex != null)
            {
                UIKit.Image(new Rect(r.x + 14f, r.y + 10f, 96f, 96f), tex, 1f, true);
                tx = r.x + 124f;
            }
            if (radioTitle == null)
                radioTitle = UIKit.Col(L.T("PILOTO · radio"), UIKit.Cyan);
            GUI.Label(new Rect(tx, r.y + 8, r.xMax - tx - 16, 26f), radioTitle, UIKit.Small);
            GUI.Label(new Rect(tx, r.y + 32, r.xMax - tx - 16, 80f), gm.SpeechText, UIKit.Label);
            // GUI.color is global GUI state, so it is restored before returning.
            GUI.color = prev;
        }

        /// <summary>
        /// Draws the four-arm crosshair, the lock marker, and short combat feedback labels near the
        /// centre.
        /// </summary>
        void Crosshair(GameManager gm, float W, float H)
        {
            // For 0.15 s after a hit the crosshair turns red and opens to a 9 px gap. An
            // aim-assist red state uses an 8 px gap; otherwise the gap is 6 px.
            bool hitFlash = Time.time - gm.LastHitTime < 0.15f;
            bool redXhair = AimAssist.Red;
            Color baseC = hitFlash ? new Color(1f, 0.3f, 0.2f)
                : redXhair ? new Color(1f, 0.18f, 0.15f) : new Color(1, 1, 1, 0.85f);
            float cx = W / 2f, cy = H / 2f;
            float size = hitFlash ? 9f : redXhair ? 8f : 6f;
            float len = 10f;
            // The lock marker is drawn before the crosshair arms so the arms stay on top.
            LockMarker(gm, W, H);
            UIKit.Fill(new Rect(cx - size - len, cy - 1, len, 2), baseC);
            UIKit.Fill(new Rect(cx + size, cy - 1, len, 2), baseC);
            UIKit.Fill(new Rect(cx - 1, cy - size - len, 2, len), baseC);
            UIKit.Fill(new Rect(cx - 1, cy + size, 2, len), baseC);
            UIKit.Fill(new Rect(cx - 1.5f, cy - 1.5f, 3, 3), baseC);

            // feedback del combate por componentes
            if (Time.time - gm.LastHitTime < 0.5f && Mathf.Abs(gm.LastHitMult - 1f) > 0.01f)
            {
                bool fav = gm.LastHitMult > 1f;
                GUI.Label(new Rect(cx + 18, cy - 34, 220, 26),
                    UIKit.Col((fav ? L.T("¡EFECTIVO! x") : L.T("RESISTE x")) + gm.LastHitMult.ToString("0.0#"),
                        fav ? new Color(0.5f, 1f, 0.5f) : new Color(1f, 0.5f, 0.4f)), UIKit.Small);
            }

            // Part feedback lasts 1.6 s after a part breaks and 0.6 s for ordinary part hits.
            // Nothing shows when the last part is none.
            if (Time.time - gm.LastPartTime < (gm.LastPartBroke ? 1.6f : 0.6f) && gm.LastPart != BeastPart.Ninguna)
            {
                string t; Color c;
                // A head hit always reports the fixed ×1.5 weak-point text. Weapon and legs show
                // break progress as a percentage until they break.
                if (gm.LastPart == BeastPart.Cabeza)
                { t = L.T("PUNTO DÉBIL x") + 1.5f.ToString("0.0"); c = new Color(1f, 0.85f, 0.25f); }
                else if (gm.LastPart == BeastPart.Arma)
                { t = gm.LastPartBroke ? L.T("¡ARMA DESTRUIDA!") : L.T("Arma ") + Mathf.RoundToInt(gm.LastPartProgress * 100) + "%"; c = gm.LastPartBroke ? new Color(1f, 0.6f, 0.2f) : new Color(1f, 0.8f, 0.6f); }
                else
                { t = gm.LastPartBroke ? L.T("¡PATAS ROTAS!") : L.T("Patas ") + Mathf.RoundToInt(gm.LastPartProgress * 100) + "%"; c = gm.LastPartBroke ? new Color(1f, 0.6f, 0.2f) : new Color(1f, 0.8f, 0.6f); }
                GUI.Label(new Rect(cx + 18, cy + 10, 260, 26), "<b>" + UIKit.Col(t, c) + "</b>", UIKit.Small);
            }
        }

        // ---------------- jefe: Titán ----------------
        void TitanBar(GameManager gm, float W)
        {
            // The Titan bar shows only when the events system has a Titan within 320 m of the
            // player.
            if (gm.Events == null || gm.HangarOpen) return;
            BeastController t = gm.Events.Titan;
            if (t == null || Vector3.Distance(gm.PlayerPosition, t.transform.position) > 320f) return;

            float barW = 760f;
            float bx = W / 2 - barW / 2;
            float by = 128f;
            UIKit.Fill(new Rect(bx - 4, by - 4, barW + 8, 52f), new Color(0, 0, 0, 0.6f));
            int titanPhase = gm.Events.TitanPhase;
            // Key: level, phase, a two-bit broken-part mask and the species name.
            if (!titanMemo.Is(t.data.level, titanPhase, (t.WeaponBroken ? 1 : 0) | (t.LegsBroken ? 2 : 0), 0, null, null, t.species.name, null))
            {
                // Defense drops 35% per broken part. With two parts broken the label reads
                // "defensa -70%".
                string extra = (t.WeaponBroken ? L.T("  [sin arma]") : "") + (t.LegsBroken ? L.T("  [cojea]") : "") +
                    (t.BrokenParts > 0 ? L.T("  defensa -") + (35 * t.BrokenParts) + "%" : "");
                titanMemo.text = "<b>" + UIKit.Col(L.T("TITÁN · ") + t.species.name.ToUpper() + " " + L.T("Nv ") + t.data.level, new Color(1f, 0.35f, 0.3f)) + "</b>   " +
                    UIKit.Col(L.T("fase ") + titanPhase + "/3" + extra, Color.gray);
            }
            GUI.Label(new Rect(bx, by - 2, barW, 24), titanMemo.text, UIKit.Variant(UIKit.Small, TextAnchor.MiddleCenter));
            // Mathf.Max(1, maxHp) keeps the fill finite when max health is zero.
            UIKit.Bar(new Rect(bx, by + 24, barW, 18), t.hp / Mathf.Max(1, t.stats.maxHp), new Color(0.9f, 0.15f, 0.15f), BossHpText(titanHpMemo, t));
        }

        /// <summary>
        /// Shared health text for the boss bars: rounded "current / max", rebuilt only when either
        /// number changes. Each boss keeps its own memo.
        /// </summary>
        static string BossHpText(TextMemo memo, BeastController t)
        {
            int hpNow = Mathf.RoundToInt(t.hp), hpMax = Mathf.RoundToInt(t.stats.maxHp);
            if (!memo.Is(hpNow, hpMax, 0, 0, null, null, null, null))
                memo.text = hpNow + " / " + hpMax;
            return memo.text;
        }

        /// <summary>
        /// The Leviathan bar also needs the boss alive; otherwise the rules match the Titan bar,
        /// with a blue bar and phase x/3.
        /// </summary>
        void LeviathanBar(GameManager gm, float W)
        {
            if (gm.Leviathan == null || gm.HangarOpen) return;
            BeastController t = gm.Leviathan.Boss;
            if (t == null || !t.IsAlive || Vector3.Distance(gm.PlayerPosition, t.transform.position) > 320f) return;
            float barW = 760f;
            float bx = W / 2 - barW / 2;
            float by = 128f;
            UIKit.Fill(new Rect(bx - 4, by - 4, barW + 8, 52f), new Color(0, 0, 0, 0.6f));
            int leviPhase = gm.Leviathan.Phase;
            if (!leviMemo.Is(t.data.level, leviPhase, 0, 0, null, null, null, null))
                leviMemo.text = "<b>" + UIKit.Col(L.T("LEVIATÁN · Nv ") + t.data.level, new Color(0.35f, 0.75f, 1f)) + "</b>   " +
                    UIKit.Col(L.T("fase ") + leviPhase + L.T("/3 · olas cada pocos segundos"), Color.gray);
            GUI.Label(new Rect(bx, by - 2, barW, 24), leviMemo.text, UIKit.Variant(UIKit.Small, TextAnchor.MiddleCenter));
            UIKit.Bar(new Rect(bx, by + 24, barW, 18), t.hp / Mathf.Max(1, t.stats.maxHp), new Color(0.15f, 0.5f, 0.95f), BossHpText(leviHpMemo, t));
        }

        /// <summary>
        /// The villain bar has no level in its title, so the memo key is only the phase.
        /// </summary>
        void VillainBar(GameManager gm, float W)
        {
            if (gm.Villain == null || gm.HangarOpen) return;
            BeastController t = gm.Villain.Boss;
            if (t == null || Vector3.Distance(gm.PlayerPosition, t.transform.position) > 320f) return;
            float barW = 760f;
            float bx = W / 2 - barW / 2;
            float by = 128f;
            UIKit.Fill(new Rect(bx - 4, by - 4, barW + 8, 52f), new Color(0.1f, 0f, 0.15f, 0.7f));
            int villainPhase = gm.Villain.Phase;
            if (!villainMemo.Is(villainPhase, 0, 0, 0, null, null, null, null))
                villainMemo.text = "<b>" + UIKit.Col(L.T("VARKOS") + " · " + L.T("NÉMESIS").ToUpper(), new Color(0.8f, 0.4f, 1f)) + "</b>   " +
                    UIKit.Col(L.T("fase ") + villainPhase + "/3", Color.gray);
            GUI.Label(new Rect(bx, by - 2, barW, 24), villainMemo.text, UIKit.Variant(UIKit.Small, TextAnchor.MiddleCenter));
            UIKit.Bar(new Rect(bx, by + 24, barW, 18), t.hp / Mathf.Max(1, t.stats.maxHp), new Color(0.6f, 0.15f, 0.9f), BossHpText(villainHpMemo, t));
        }

        /// <summary>
        /// Draws the floating status texts queued in BeastController.Pops over their beasts, and
        /// removes those whose beast is gone or whose 1.6 s lifetime has passed.
        /// </summary>
        void StatusPops()
        {
            List<BeastController.StatusPop> pops = BeastController.Pops;
            if (cam == null || pops.Count == 0) return;

            // The styles turn rich text off, so pop text is drawn as written, with no tags
            // interpreted.
            if (popStyle == null)
            {
                popStyle = new GUIStyle(UIKit.Label) { alignment = TextAnchor.MiddleCenter, fontSize = 30, fontStyle = FontStyle.Bold, richText = false };
                popBig = new GUIStyle(popStyle) { fontSize = 44 };
            }
            float sc = UIKit.Scale;
            Color prev = GUI.color;

            // Walking backwards lets RemoveAt drop finished entries without skipping the next one.
            for (int i = pops.Count - 1; i >= 0; i--)
            {
                BeastController.StatusPop p = pops[i];
                float elapsed = Time.time - p.t0;
                if (p.b == null || elapsed > 1.6f) { pops.RemoveAt(i); continue; }

                // Text starts 1.6 m above the beast's height and rises 1.6 m per second.
                Vector3 wp = p.b.transform.position + Vector3.up * (p.b.Height + 1.6f + elapsed * 1.6f);
                Vector3 sp = cam.WorldToScreenPoint(wp);
                // A point behind the camera gets a non-positive z from WorldToScreenPoint and is
                // skipped.
                if (sp.z <= 0) continue;
                // Screen pixels have their origin at the bottom left, so y is flipped and both
                // axes are divided by UIKit.Scale into HUD units.
                float gx = sp.x / sc, gy = (Screen.height - sp.y) / sc;
                // Full opacity until the last half-second. At elapsed 1.3 s, alpha = (1.6 − 1.3) /
                // 0.5 = 0.6.
                float alpha = Mathf.Clamp01((1.6f - elapsed) / 0.5f);

                GUIStyle st = p.big ? popBig : popStyle;
                Rect rr = new Rect(gx - 220, gy - 22, 440, 44);
                // A dark copy 2 px down and right is drawn first as a drop shadow.
                GUI.color = new Color(0f, 0f, 0f, 0.85f * alpha);
                GUI.Label(new Rect(rr.x + 2, rr.y + 2, rr.width, rr.height), p.text, st);
                GUI.color = new Color(p.c.r, p.c.g, p.c.b, alpha);
                GUI.Label(rr, p.text, st);
            }
            GUI.color = prev;
        }

        // ---------------- barras sobre los enemigos ----------------
        // Etiqueta del tipo elemental del enemigo con la pista de eficacia de tu arma.
        static readonly string[] traitTexts = new string[12];

        /// <summary>
        /// Builds the bracketed trait tag plus the effective/resists hint, caching each combination
        /// in traitTexts.
        /// </summary>
        static string TraitText(EnemyTrait tr, int hintKind)
        {
            // Cada combinación (elemento + pista) se memoriza la primera vez y a partir de
            // ahí se sirve el texto ya compuesto.
            int ti = (int)tr * 3 + hintKind;
            // The slot is trait × 3 + hint, so with 12 slots only trait values 0–3 are cached.
            // Other values are composed on every call.
            bool cached = ti >= 0 && ti < traitTexts.Length;
            if (cached && traitTexts[ti] != null) return traitTexts[ti];
            string hint = hintKind == 1
                ? UIKit.Col(L.T("  (efectivo)"), new Color(0.5f, 1f, 0.5f))
                : hintKind == 2 ? UIKit.Col(L.T("  (resiste)"), new Color(1f, 0.5f, 0.4f)) : "";
            string tr2 = UIKit.Col("[" + Catalog.TraitName(tr) + "]", Catalog.TraitColor(tr)) + hint;
            if (cached) traitTexts[ti] = tr2;
            return tr2;
        }

        /// <summary>
        /// Draws a name, optional hurt/weakened/trait lines, a health bar and status text over
        /// every living spawned enemy in range, and skips any whose block would overlap a recorded
        /// panel.
        /// </summary>
        void EnemyBars(GameManager gm)
        {
            if (cam == null || gm.Spawner == null) return;
            Vector3 p = gm.PlayerPosition;
            float sc = UIKit.Scale;
            // El estilo se pide una vez por fotograma, no una vez por enemigo.
            GUIStyle tag = UIKit.Variant(UIKit.Small, TextAnchor.MiddleCenter);
            // All enemies share the centred style fetched just before this loop.
            foreach (BeastController b in gm.Spawner.All())
            {
                if (b == null || !b.IsAlive) continue;
                float dist = Vector3.Distance(p, b.transform.position);
                // The beast that hurt the player recently gets the attack tag and a longer draw
                // range.
                bool hurtMe = HurtActive && (object)b == (object)HurtBy;
                // Range: 250 m while scanning, otherwise 160 m for elites, 200 m for the current
                // attacker, 90 m for the rest.
                if (dist > (GadgetSystem.Scanning ? 250f : (b.elite ? 160f : hurtMe ? 200f : 90f))) continue;

                Vector3 wp = b.transform.position + Vector3.up * (b.Height + 0.8f);
                Vector3 sp = cam.WorldToScreenPoint(wp);
                if (sp.z <= 0) continue;
                float gx = sp.x / sc, gy = (Screen.height - sp.y) / sc;
                float width = b.elite ? 160f : 90f;
                // El recuadro cubre también los renglones extra que lleva encima (debilitada,
                // elemento): si cae sobre una caja de la interfaz, la barra no se dibuja.
                float padTop = b.Weakened ? 76f : (b.data.Trait != EnemyTrait.Normal ? 54f : 32f);
                // The test box spans padTop above the bar plus 30 px. For an elite with a plain
                // trait and not weakened, it is 220 px wide (the max of 220 and 160) and 62 px
                // tall.
                if (OverPanel(new Rect(gx - Mathf.Max(110f, width / 2f), gy - padTop, Mathf.Max(220f, width), padTop + 30)))
                    continue;
                bool leviathanBossEnemy = gm.Leviathan != null && (object)b == (object)gm.Leviathan.Boss;
                RivalDef rivalRuleEnemy = b.rival && !b.titan && gm.Rivals != null ? gm.Rivals.CurrentDef : null;
                // Bits for titan, elite, rival, legendary, Leviathan boss and broken weapon/legs.
                // Any change of state rebuilds the name.
                int barMask = (b.titan ? 1 : 0) | (b.elite ? 2 : 0) | (b.rival ? 4 : 0)
                    | (b.legendary ? 8 : 0) | (leviathanBossEnemy ? 16 : 0)
                    | (b.WeaponBroken ? 32 : 0) | (b.LegsBroken ? 64 : 0);
                TextMemo nameMemo;
                if (!enemyNames.TryGetValue(b, out nameMemo))
                {
                    // The per-beast cache is emptied once it holds 256 entries, so entries for
                    // beasts no longer seen are dropped.
                    if (enemyNames.Count >= 256) enemyNames.Clear();
                    nameMemo = new TextMemo();
                    enemyNames[b] = nameMemo;
                }
                // En la región se nombra al jefe por su mote y su especie.
                bool cueva = gm.InRegion && !string.IsNullOrEmpty(b.data.nickname);
                if (!nameMemo.Is(b.data.level, barMask, 0, 0, rivalRuleEnemy, null, b.species.name,
                    b.legendary || cueva ? b.data.nickname : null))
                {
                    // Later lines overwrite earlier ones, so the precedence runs from lowest to
                    // highest: plain name, region nickname, nemesis, Leviathan, legendary, rival.
                    // The broken-part suffixes are then added to whichever text won.
                    string txt = (b.titan ? L.T("TITÁN ") : b.elite ? L.T("GUARDIÁN ") : "") + b.species.name + " " + L.T("Nv ") + b.data.level;
                    if (cueva) txt = (b.titan ? L.T("JEFE ") : "") + b.data.nickname.ToUpperInvariant() + " · " + b.species.name + " " + L.T("Nv ") + b.data.level;
                    if (b.titan && b.rival) txt = L.T("NÉMESIS (Varkos) · Nv ") + b.data.level;
                    if (leviathanBossEnemy) txt = L.T("LEVIATÁN · Nv ") + b.data.level;
                    if (b.legendary) txt = L.T("LEGENDARIA ") + b.data.nickname + " · " + b.species.name + " " + L.T("Nv ") + b.data.level;
                    if (rivalRuleEnemy != null) txt = L.T("RIVAL ") + rivalRuleEnemy.name + " «" + rivalRuleEnemy.nick + "» · " + b.species.name + " " + L.T("Nv ") + b.data.level;
                    if (b.WeaponBroken) txt += "  " + UIKit.Col(L.T("[sin arma]"), new Color(1f, 0.6f, 0.2f));
                    if (b.LegsBroken) txt += "  " + UIKit.Col(L.T("[cojea]"), new Color(1f, 0.6f, 0.2f));
                    nameMemo.text = UIKit.Col(txt, b.elite ? new Color(1f, 0.4f, 0.8f) : new Color(1f, 0.7f, 0.6f));
                }
                GUI.Label(new Rect(gx - 150, gy - 30, 300, 24), nameMemo.text, tag);
                // The attack tag sits 24 px above the topmost extra line, and it records the frame
                // it was drawn so GoalArrow can see it.
                if (hurtMe)
                {
                    if (hurtTagText == null) hurtTagText = UIKit.Col(L.T("<b>¡TE ATACA!</b>"), new Color(1f, 0.25f, 0.2f));
                    float hy = gy - padTop - 24f;
                    UIKit.Fill(new Rect(gx - 60, hy, 120, 24), new Color(0f, 0f, 0f, 0.6f));
                    GUI.Label(new Rect(gx - 150, hy, 300, 24), hurtTagText, tag);
                    hurtSeenFrame = Time.frameCount;
                }
                if (b.Weakened)
                {
                    if (weakenedText == null)
                        weakenedText = UIKit.Col(L.T("[DEBILITADA] mantén T para domar"), MiniMap.GoalColor);
                    GUI.Label(new Rect(gx - 150, gy - 74, 300, 24), weakenedText, tag);
                }
                if (b.data.Trait != EnemyTrait.Normal)
                {
                    EnemyTrait tr = b.data.Trait;
                    int hintKind = 0;
                    if (gm.Piloting && gm.Deployed != null)
                    {
                        // The hint compares the piloted beast's weapon damage type with the enemy
                        // trait. A multiplier above 1.01 is effective, below 0.99 resists, and
                        // anything in between gets no hint.
                        float mult = Catalog.DamageMultiplier(Catalog.DamageOf(gm.Deployed.stats.weapon.weaponType), tr);
                        hintKind = mult > 1.01f ? 1 : (mult < 0.99f ? 2 : 0);
                    }
                    GUI.Label(new Rect(gx - 150, gy - 52, 300, 24), TraitText(tr, hintKind), tag);
                }
                // Bar width is 160 px for elites and 90 px otherwise, centred on the projected
                // point.
                UIKit.Bar(new Rect(gx - width / 2f, gy - 6, width, 10), b.hp / b.stats.maxHp, new Color(0.95f, 0.25f, 0.2f), null);

                // The status line appears under the bar only when StatusText returns something.
                string st = b.StatusText();
                if (st != "")
                    GUI.Label(new Rect(gx - 150, gy + 4, 300, 22), st, tag);
            }
        }

        // Cajas por las que no debe pasar nada de lo del espacio de juego (flechas de
        // objetivo/«Te ataca», enemigos). Son los rectángulos reales de la interfaz y se
        // anotan al inicio del bloque de dibujado, antes de saber si habrá flecha.
        readonly List<Rect> panels = new List<Rect>();
        /// <summary>
        /// Frame the companion list was last read. CollectPanels and CompanionPanel both refresh it
        /// only when the frame or the profile changes, so the list is read once per frame.
        /// </summary>
        int companionFrame = -1;     // -1: lista de compañeros aún sin cargar
        /// <summary>
        /// Frame in which BigNotice last set bigRect; a value far in the past means the rect is
        /// stale.
        /// </summary>
        int bigRectFrame = -10;

        /// <summary>
        /// Rebuilds the panels list for this frame from the same geometry the drawing methods use.
        /// Every world-space marker is tested against this list, so a new HUD box needs a matching
        /// rect added here.
        /// </summary>
        void CollectPanels(GameManager gm, float W, float H, bool clean)
        {
            panels.Clear();
            // En la captura limpia estas cajas no se dibujan, así que tampoco apartan nada.
            if (!clean)
            {
                // The resource rect is 152 px tall, which includes the rank row under the 120 px
                // panel.
                panels.Add(new Rect(20, 20, 470, 152));                                // créditos
                panels.Add(new Rect(W / 2 - 330, 20, 660, 68));                       // acontecimiento + alerta
                panels.Add(new Rect(W - 175, 20, 155, 30));                            // F1 controles
                // The tracker rect comes from TrackerRect, the same method Tracker draws with, so
                // the two cannot disagree.
                if (TrackerRect(gm, out Rect _tr, out _, out _)) panels.Add(_tr);
                panels.Add(gm.Piloting && gm.Deployed != null ? new Rect(20, H - 300, 440, 280) : new Rect(20, H - 130, 480, 110)); // bestia/piloto
                // Fixed 270×280 box in the bottom-right corner.
                panels.Add(new Rect(W - 290, H - 300, 270, 280));
                if (companionCache == null || companionFrame != Time.frameCount || companionProfile != gm.Profile)
                {
                    companionCache = gm.Profile.CompanionList();
                    companionFrame = Time.frameCount;
                    companionProfile = gm.Profile;
                }
                int pc = companionCache.Count;
                if (pc > 0)
                {
                    // Same formula as CompanionPanel: 34 + 52 px per companion. Two companions
                    // reserve 138 px ending 12 px above the beast or pilot panel.
                    float ph = 34f + 52f * pc;
                    float py = gm.Piloting && gm.Deployed != null ? H - 312f : H - 142f;
                    panels.Add(new Rect(20, py - ph, 440, ph));
                }
            }
            // A visible tutorial card is reserved even in clean mode.
            if (Tutorials.CardVisible(out Rect card)) panels.Add(card);
            // BigNotice runs later in the frame, so this reuses the rect from a frame or two ago;
            // a rect older than two frames is ignored.
            if (!clean && Time.time < gm.BigUntil && Time.frameCount - bigRectFrame <= 2) panels.Add(bigRect);
        }

        // Un recuadro que cae encima de una caja se empuja lo justo fuera de ella (con 8 px
        // de respiro) por el lado que menos desplazamiento pide.
        readonly List<Vector2> pushA = new List<Vector2>();
        readonly List<Vector2> pushB = new List<Vector2>();

        /// <summary>
        /// Stores the goal arrow's frame and whether its box still overlaps a panel after the push,
        /// with a text of the first overlapping pair.
        /// </summary>
        void NoteGoal(Rect r)
        {
            GoalFrame = Time.frameCount;
            GoalOverPanel = false;
            GoalOverWhat = null;
            foreach (Rect p in panels)
            {
                if (!p.Overlaps(r)) continue;
                GoalOverPanel = true;
                GoalOverWhat = "flecha " + r + " sobre caja " + p;
                return;
            }
        }

        /// <summary>
        /// True when r overlaps any panel recorded for this frame.
        /// </summary>
        bool OverPanel(Rect r)
        {
            foreach (Rect p in panels)
                if (p.Overlaps(r)) return true;
            return false;
        }

        /// <summary>Mínimo desplazamiento (|x|+|y|) que saca la caja de los recuadros sin
        /// salirse de la pantalla, o cero si ya está libre o no se encuentra ninguno en tres
        /// niveles de búsqueda.</summary>
        Vector2 PushOut(Rect r, float W, float H)
        {
            // A box that is already free returns no shift without any search.
            if (!OverPanel(r)) return Vector2.zero;
            Vector2 result = Vector2.zero;
            float resultMag = float.MaxValue;
            List<Vector2> frontier = pushA, nextFrontier = pushB;
            frontier.Clear();
            frontier.Add(Vector2.zero);
            // Level 0 tests the zero offset. Each blocked offset spawns up to four candidates for
            // the next level, and levels 1 and 2 test them, so the answer is at most two pushes
            // from the start.
            for (int level = 0; level < 3 && frontier.Count > 0; level++)
            {
                nextFrontier.Clear();
                foreach (Vector2 off in frontier)
                {
                    Rect m = new Rect(r.x + off.x, r.y + off.y, r.width, r.height);
                    Rect blocker = default;
                    bool hit = false;
                    foreach (Rect p in panels)
                    {
                        if (!p.Overlaps(m)) continue;
                        blocker = p;
                        hit = true;
                        break;
                    }
                    float mag = Mathf.Abs(off.x) + Mathf.Abs(off.y);
                    if (!hit)
                    {
                        if (mag < resultMag) { resultMag = mag; result = off; }
                        continue;
                    }
                    // A blocked offset already costlier than the best free one cannot lead to
                    // anything cheaper, so it is not expanded.
                    if (mag >= resultMag) continue;
                    // Four candidates clear the first blocking panel with an 8 px gap: to its
                    // right, to its left, below it and above it.
                    for (int k = 0; k < 4; k++)
                    {
                        Vector2 v = off;
                        if (k == 0) v.x += blocker.xMax + 8 - m.x;
                        else if (k == 1) v.x += blocker.x - 8 - m.xMax;
                        else if (k == 2) v.y += blocker.yMax + 8 - m.y;
                        else v.y += blocker.y - 8 - m.yMax;
                        // Candidates that would move the box off screen are dropped. A 50 px box
                        // at x 100 under a panel spanning x 20–490 can move right by 398 px, but
                        // moving left by 138 px would put it at x −38, so that candidate is
                        // dropped.
                        if (r.x + v.x < 0 || r.y + v.y < 0 || r.xMax + v.x > W || r.yMax + v.y > H) continue;
                        nextFrontier.Add(v);
                    }
                }
                // The two lists are swapped rather than reallocated; both are reused on every
                // call.
                List<Vector2> t = frontier; frontier = nextFrontier; nextFrontier = t;
            }
            // If no free offset was found, the box stays where it was.
            return resultMag < float.MaxValue ? result : Vector2.zero;
        }

        // Último fotograma en que se dibujó la etiqueta «¡TE ATACA!» y en que el objetivo de
        // la misión era el propio atacante.
        public static int HurtTagFrame => hurtSeenFrame;
        public static int GoalAttackerFrame => goalAttackerFrame;
        /// <summary>
        /// Stamped by EnemyBars when the attack tag is drawn; read by GoalArrow through
        /// HurtTagFrame.
        /// </summary>
        static int hurtSeenFrame = -99;
        static int goalAttackerFrame = -99;

        // ---------------- seguimiento de misiones ----------------
        readonly TextMemo storyTitleMemo = new TextMemo(), bountyTitleMemo = new TextMemo();
        static string storyDoneText;

        /// <summary>
        /// Shared geometry for the mission tracker. It returns false when there is neither an
        /// unfinished story nor an active bounty, and otherwise a 470 px box at y 196 that is 14 px
        /// tall plus 66 px per entry (146 px with both).
        /// </summary>
        static bool TrackerRect(GameManager gm, out Rect r, out bool story, out bool bounty)
        {
            r = default; story = bounty = false;
            MissionSystem ms = gm.Missions;
            if (ms == null) return false;
            PlayerProfile p = gm.Profile;
            story = p.storyStarted && !ms.StoryFinished;
            bounty = p.bountyActive;
            if (!story && !bounty) return false;
            float h = 14 + (story ? 66 : 0) + (bounty ? 66 : 0);
            r = new Rect(20, 196, 470, h);
            return true;
        }

        /// <summary>
        /// Draws the story entry first and the bounty entry 66 px below it, inside the rect
        /// TrackerRect gives.
        /// </summary>
        void Tracker(GameManager gm)
        {
            MissionSystem ms = gm.Missions;
            if (!TrackerRect(gm, out Rect r, out bool story, out bool bounty)) return;
            PlayerProfile p = gm.Profile;
            GUI.Box(r, GUIContent.none, UIKit.Panel);
            float y = r.y + 8;
            if (story)
            {
                TrackerEntry(ms, p.story, "HISTORIA", new Color(1f, 0.45f, 0.4f), r.x + 16, y, r.width - 32);
                y += 66;
            }
            if (bounty)
                TrackerEntry(ms, p.bounty, "ENCARGO", UIKit.Accent, r.x + 16, y, r.width - 32);
        }

        void TrackerEntry(MissionSystem ms, MissionState m, string kind, Color c, float x, float y, float w)
        {
            // The kind string chooses the memo, so story and bounty keep separate cached titles.
            TextMemo titleMemo = kind == "HISTORIA" ? storyTitleMemo : bountyTitleMemo;
            if (!titleMemo.Is(0, 0, 0, 0, null, null, m.title, null))
                titleMemo.text = UIKit.Col(L.T(kind), c) + "  <b>" + L.T(m.title) + "</b>";
            GUI.Label(new Rect(x, y, w, 26), titleMemo.text, UIKit.Label);
            string desc;
            // A completed story entry replaces its description with the fixed "return to the
            // giver" line, built once.
            if (m.complete && kind == "HISTORIA")
            {
                if (storyDoneText == null)
                    storyDoneText = UIKit.Col(L.T("¡Completada! Vuelve con la ") + Story.GiverName, MiniMap.GoalColor);
                desc = storyDoneText;
            }
            else desc = ms.Describe(m) + (ms.ProgressText(m) != "" ? "   " + UIKit.Col(ms.ProgressText(m), UIKit.Cyan) : "");
            GUI.Label(new Rect(x, y + 28, w, 26), desc, UIKit.Small);
        }

        // ---------------- flecha de objetivo a pantalla completa ----------------
        // GoalFrame, GoalOverPanel y GoalOverWhat cuentan en qué fotograma se dibujó la
        // flecha del objetivo y si quedó encima de alguna caja.
        public static int GoalFrame = -1;
        public static bool GoalOverPanel;
        public static string GoalOverWhat;
        static Texture2D arrowTex;

        readonly TextMemo goalMemo = new TextMemo(), goalGoldMemo = new TextMemo();
        readonly TextMemo goalBehindMemo = new TextMemo();

        /// <summary>
        /// Builds the 96×96 arrowhead texture once and caches it in the static field for every
        /// later call.
        /// </summary>
        static Texture2D ArrowTex()
        {
            if (arrowTex != null) return arrowTex;
            const int N = 96;
            Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            // The field is assigned before the pixels are written; everything from here to Apply
            // runs within this same call.
            arrowTex = t;
            // Punta de flecha hacia arriba, blanca con borde oscuro, para que se lea sobre
            // cualquier terreno.
            Color[] px = new Color[N * N];
            // Positions in 0–1 texture space with y growing downward: a tip at the top, two back
            // corners, and an inner notch point that splits the shape into two triangles.
            Vector2 top = new Vector2(0.5f, 0.06f), left = new Vector2(0.08f, 0.86f),
                    right = new Vector2(0.92f, 0.86f), inner = new Vector2(0.5f, 0.64f);
            // Border width and anti-aliasing ramp are given in pixels and divided by the size (4.5
            // px and 1.2 px on a 96 px texture).
            const float border = 4.5f / N, aa = 1.2f / N;
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    Vector2 uv = new Vector2((i + 0.5f) / N, (j + 0.5f) / N);
                    // The union of the two triangles is the minimum of their signed distances,
                    // which is negative inside.
                    float d = Mathf.Min(SignedTri(uv, top, right, inner), SignedTri(uv, top, inner, left));
                    // Alpha rises from 0 to 1 across 1.2 px around the outline; the pixel exactly
                    // on the edge gets 0.5.
                    float fill = Mathf.Clamp01(-d / aa + 0.5f);
                    // Colour turns from dark to white only 4.5 px inside the outline, which leaves
                    // a dark rim.
                    float edge = Mathf.Clamp01((-d - border) / aa + 0.5f);
                    Color c = Color.Lerp(new Color(0.05f, 0.05f, 0.05f, 1f), Color.white, edge);
                    c.a = fill;
                    // Rows are written bottom-up because SetPixels puts row 0 at the bottom, while
                    // the positions above run top-down.
                    px[(N - 1 - j) * N + i] = c;
                }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Signed distance to a triangle: positive outside and negative inside, where inside is
        /// taken as the smallest distance to the three edges.
        /// </summary>
        static float SignedTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = EdgeDist(p, a, b), d2 = EdgeDist(p, b, c), d3 = EdgeDist(p, c, a);
            // A clockwise triangle would flip every edge sign, so its distances are negated to
            // keep one convention.
            if ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x) < 0) { d1 = -d1; d2 = -d2; d3 = -d3; }
            return -Mathf.Min(d1, Mathf.Min(d2, d3));
        }
        /// <summary>
        /// Signed perpendicular distance from p to the line through a and b, from the 2D cross
        /// product divided by the edge length; the length is floored to avoid division by zero.
        /// </summary>
        static float EdgeDist(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            Vector2 ap = p - a;
            return (ab.x * ap.y - ab.y * ap.x) / Mathf.Max(1e-6f, ab.magnitude);
        }

        /// <summary>
        /// Draws a texture rotated by angle degrees about the rect's centre, tinted with c, then
        /// restores the GUI matrix and colour.
        /// </summary>
        static void DrawRotated(Texture tex, Rect r, float angle, Color c)
        {
            Matrix4x4 prev = GUI.matrix;
            Vector3 p = new Vector3(r.center.x, r.center.y, 0);
            // Translate the centre to the origin, rotate around Z, then translate back, composed
            // after any matrix already in effect.
            GUI.matrix = prev * Matrix4x4.TRS(p, Quaternion.Euler(0, 0, angle), Vector3.one)
                              * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one);
            Color prevC = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, tex);
            GUI.color = prevC;
            GUI.matrix = prev;
        }

        /// <summary>
        /// Draws the PvP manual-aim hint and a pulsing diamond over the aim-assist lock target,
        /// with a hold-progress bar under it.
        /// </summary>
        void LockMarker(GameManager gm, float W, float H)
        {
            // Indicador de mira manual del PvP: sólo cuando la fijación no es automática.
            if (AimAssist.PvP && AimAssist.Mode != 1)
            {
                Rect hint = new Rect(W - 250, 120, 230, 34);
                UIKit.Fill(hint, new Color(0.03f, 0.04f, 0.07f, 0.75f));
                GUI.Label(hint, L.T("<b>Mira manual (PvP)</b>"),
                    UIKit.Variant(UIKit.Small, TextAnchor.MiddleCenter));
            }
            BeastController lo = AimAssist.Locked;
            // Without a living locked target or a camera, only the PvP hint can have been drawn.
            if (lo == null || !lo.IsAlive || cam == null) return;
            Vector3 wp = lo.transform.position + Vector3.up * (lo.Height + 2.4f);
            Vector3 sp = cam.WorldToScreenPoint(wp);
            if (sp.z <= 0) return;
            float sc = UIKit.Scale;
            float gx = sp.x / sc, gy = (Screen.height - sp.y) / sc;
            // Size swings ±12%. It uses unscaled time, so the pulse keeps going when the game's
            // timeScale changes.
            float pulse = 1f + 0.12f * Mathf.Sin(Time.unscaledTime * 8f);
            float outer = 26f * pulse, inner = 11f * pulse;
            Color c = new Color(1f, 0.84f, 0.24f);
            // rombo (cuadrado a 45°) sobre el objetivo fijado
            DrawRotated(UIKit.Tex(Color.white), new Rect(gx - outer / 2 - 2, gy - outer / 2 - 2, outer + 4, outer + 4), 45f,
                new Color(0f, 0f, 0f, 0.8f));
            // Four stacked rotated squares: a dark outline, the gold diamond, a dark centre 8 px
            // smaller, and a small gold core.
            DrawRotated(UIKit.Tex(Color.white), new Rect(gx - outer / 2, gy - outer / 2, outer, outer), 45f, c);
            DrawRotated(UIKit.Tex(Color.white), new Rect(gx - outer / 2 + 4, gy - outer / 2 + 4, outer - 8, outer - 8), 45f,
                new Color(0.1f, 0.08f, 0.02f, 0.9f));
            DrawRotated(UIKit.Tex(Color.white), new Rect(gx - inner / 2, gy - inner / 2, inner, inner), 45f, c);

            // The hold bar fills 60 px times the progress, so 0.5 fills 30 px.
            float hold = AimAssist.HoldProgress;
            if (hold > 0f)
            {
                UIKit.Fill(new Rect(gx - 30, gy + 24, 60, 6), new Color(0, 0, 0, 0.7f));
                UIKit.Fill(new Rect(gx - 30, gy + 24, 60f * hold, 6), c);
            }
        }

        /// <summary>
        /// Points at the mission waypoint. When the waypoint is on screen, a bobbing arrow sits
        /// above it. When it is off screen, the arrow moves to an ellipse around the centre, or to
        /// the bottom edge when the target is behind. Either way the arrow and label are pushed
        /// clear of the panels and recorded with NoteGoal.
        /// </summary>
        void GoalArrow(GameManager gm, float W, float H)
        {
            // The arrow is not shown in arenas, dungeons, towers, sky or region areas, and gives
            // way to the recruitment card.
            if (cam == null || gm.Missions == null || gm.InArena || gm.InDungeon || gm.InTower || gm.InSky || gm.InRegion) return;
            if (IntroShowing(gm)) return;                 // la pantalla del reclutamiento habla sola
            if (!gm.Missions.TryGetWaypoint(out Vector3 wp, out string name)) return;
            Vector3 p = gm.PlayerPosition;
            float dist = new Vector2(wp.x - p.x, wp.z - p.z).magnitude;
            // Within 4 m on the ground plane the player counts as arrived and no arrow is drawn.
            if (dist < 4f) return; // ya allí

            float sc = UIKit.Scale;
            Vector3 sp = cam.WorldToScreenPoint(wp + Vector3.up * GoalMarkHeight);
            float gx = sp.x / sc, gy = (Screen.height - sp.y) / sc;
            float pulse = 1f + Mathf.Sin(Time.time * 4f) * 0.08f;
            bool attacker = gm.Missions.GoalIsAttacker;
            // Marks this frame so HurtMarker skips its own arrow for the same beast.
            if (attacker) goalAttackerFrame = Time.frameCount;
            Color arrowColor = attacker ? new Color(1f, 0.3f, 0.25f) : MiniMap.GoalColor;
            int distRounded = Mathf.RoundToInt(dist);
            // Distance is rounded to whole metres before keying, so the label is rebuilt only when
            // the shown number changes.
            if (!goalMemo.Is(distRounded, 0, 0, 0, null, null, name, null))
                goalMemo.text = "<b>" + name + "</b>  " + distRounded + " m";
            string label = goalMemo.text;
            if (!goalGoldMemo.Is(0, 0, 0, 0, null, null, label, null))
                goalGoldMemo.text = UIKit.Col(label, arrowColor);
            string labelGold = goalGoldMemo.text;
            GUIStyle goalLabelStyle = UIKit.Variant(UIKit.Label, TextAnchor.MiddleCenter);

            // On-screen means in front of the camera and at least 90 px from every edge; otherwise
            // the edge arrow is used.
            bool visible = sp.z > 0 && gx > 90f && gx < W - 90f && gy > 90f && gy < H - 90f;
            // An attacker-goal whose attack tag was drawn this frame or the last one gets no
            // second red label on top of it.
            if (visible)
            {
                // Si lo que se ve es el marcador de «Te ataca», un segundo rótulo rojo al mismo
                // sitio sólo añadía ruido: el objetivo ya está devolviendo el ataque.
                if (attacker && HurtTagFrame >= Time.frameCount - 1) return;
                float aw = 56f * pulse;
                float bob = Mathf.Sin(Time.time * 3f) * 6f;
                float tagW = Mathf.Max(64f, goalLabelStyle.CalcSize(UIKit.TempContent(label)).x + 20);
                // La caja reserva la flecha en su mayor pulso y el rótulo encima de ella.
                float awMax = 56f * 1.08f;
                // The card reserves the arrow at its largest pulse (56 × 1.08 ≈ 60.5 px) plus the
                // 32 px label above it, so the push result does not change as the arrow pulses.
                Rect cardRect = new Rect(gx - tagW / 2f, gy - awMax - 46f, tagW, awMax + 52f);
                Vector2 off = PushOut(cardRect, W, H);
                gx += off.x; gy += off.y; cardRect.position += off;
                NoteGoal(cardRect);
                // The texture points up, so 180° makes the arrow point down at the target.
                DrawRotated(ArrowTex(), new Rect(gx - aw / 2f, gy - aw + bob, aw, aw), 180f, arrowColor);
                UIKit.Fill(new Rect(gx - goalLabelStyle.CalcSize(UIKit.TempContent(label)).x / 2f - 10, gy - aw - 40 + bob, goalLabelStyle.CalcSize(UIKit.TempContent(label)).x + 20, 32), new Color(0, 0, 0, 0.55f));
                GUI.Label(new Rect(gx - 300, gy - aw - 40 + bob, 600, 32), labelGold, goalLabelStyle);
                return;
            }

            // Detrás de la cámara la flecha va abajo, apuntando hacia atrás; si no, sobre una
            // elipse en el borde, hacia el objetivo.
            bool behind = EdgeBehind(wp, out Vector2 center, out float drawAngle, W, H);
            // A target beyond ±110° of the camera's facing is treated as behind; EdgeBehind
            // supplies the bottom-edge position and angle.
            if (behind)
            {
                if (!goalBehindMemo.Is(0, 0, 0, 0, null, null, label, null))
                    goalBehindMemo.text = UIKit.Col(label + L.T("  · detrás de ti"), arrowColor);
                // The plain label gets the same suffix so its measured size matches the coloured
                // text.
                label += L.T("  · detrás de ti");
                labelGold = goalBehindMemo.text;
            }
            float a = 84f * pulse;
            Vector2 lblSize = goalLabelStyle.CalcSize(UIKit.TempContent(label));
            Vector2 labelPos, d;
            // Behind: the label sits to the right of the arrow, half its width plus 56 px from the
            // arrow's centre.
            if (behind) { d = Vector2.down; labelPos = new Vector2(center.x + lblSize.x / 2f + 56f, center.y); }
            else
            {
                d = EdgeDir(wp, sp, gx, gy, W, H);
                float ex = W * 0.36f, ey = H * 0.32f;
                // Scales the unit direction onto an ellipse with semi-axes 0.36 W and 0.32 H. On a
                // 1920 px screen, a target straight to the right puts the arrow at x = 960 + 691.2
                // = 1651.2.
                float k = 1f / Mathf.Sqrt(d.x * d.x / (ex * ex) + d.y * d.y / (ey * ey));
                center = new Vector2(W / 2f, H / 2f) + d * k;
                // Rotates the up-pointing texture toward d: up gives 0°, right gives 90°, down
                // gives 180°.
                drawAngle = Mathf.Atan2(d.x, -d.y) * Mathf.Rad2Deg;
                // The label sits 70 px back toward the centre from the arrow.
                labelPos = center - d * 70f;
            }
            GoalBehind = behind;
            // The bound uses the arrow's largest pulse size (84 × 1.08), like the on-screen case.
            float box = 84f * 1.08f;
            Rect arrowRect = new Rect(center.x - box / 2f, center.y - box / 2f, box, box);
            Rect cardRect2 = new Rect(labelPos.x - lblSize.x / 2f - 10, labelPos.y - 16, lblSize.x + 20, 32);
            Rect bound = Rect.MinMaxRect(Mathf.Min(arrowRect.xMin, cardRect2.xMin), Mathf.Min(arrowRect.yMin, cardRect2.yMin),
                Mathf.Max(arrowRect.xMax, cardRect2.xMax), Mathf.Max(arrowRect.yMax, cardRect2.yMax));
            Vector2 shift = PushOut(bound, W, H);
            center += shift;
            labelPos += shift;
            bound.position += shift;
            NoteGoal(bound);
            // Published so the arrow's position and whether it is behind can be read from outside
            // this class.
            GoalArrowCenter = center;
            DrawRotated(ArrowTex(), new Rect(center.x - a / 2f, center.y - a / 2f, a, a), drawAngle, arrowColor);
            UIKit.Fill(new Rect(labelPos.x - lblSize.x / 2f - 10, labelPos.y - 16, lblSize.x + 20, 32), new Color(0, 0, 0, 0.55f));
            GUI.Label(new Rect(labelPos.x - 300, labelPos.y - 16, 600, 32), labelGold, goalLabelStyle);
        }

        // ---------------- marcador de «¡te ataca!» ----------------
        // Quién te ha hecho daño hace poco: lo anota NoteHurt y se muestra durante HurtShow segundos.
        public static BeastController HurtBy;
        public static float HurtT = -99f;
        const float HurtShow = 2.5f;
        /// <summary>
        /// The attacker counts as active only while alive and for 2.5 s after the last NoteHurt.
        /// </summary>
        public static bool HurtActive => HurtBy != null && HurtBy.IsAlive && Time.time - HurtT < HurtShow;
        /// <summary>
        /// Each call overwrites the previous attacker and restarts the 2.5 s window.
        /// </summary>
        public static void NoteHurt(BeastController attacker) { HurtBy = attacker; HurtT = Time.time; }
        public static int HurtArrowFrame;
        public static bool HurtArrowOverPanel;
        static string hurtTagText;
        public static bool GoalBehind, HurtBehind;
        public static Vector2 GoalArrowCenter, HurtArrowCenter;
        readonly TextMemo hurtMemo = new TextMemo();

        // Flecha roja en el borde de la pantalla hacia el atacante cuando no está a la vista.
        void HurtMarker(GameManager gm, float W, float H)
        {
            // Only while piloting. Drawing is skipped when the goal arrow already points at the
            // attacker this frame or the attacker is on screen.
            if (cam == null || !HurtActive || !gm.Piloting) return;
            // Los dos vigilan el mismo borde: el del objetivo debe ganarle al del atacante.
            if (goalAttackerFrame == Time.frameCount) return;
            BeastController a = HurtBy;
            float sc = UIKit.Scale;
            Vector3 sp = cam.WorldToScreenPoint(a.transform.position + Vector3.up * a.Height * 0.5f);
            float gx = sp.x / sc, gy = (Screen.height - sp.y) / sc;
            // An attacker more than 60 px inside every screen edge is visible, so no arrow is
            // needed.
            if (sp.z > 0 && gx > 60 && gx < W - 60 && gy > 60 && gy < H - 60) return;

            Vector3 wp = a.transform.position + Vector3.up * a.Height * 0.5f;
            bool behind = EdgeBehind(wp, out Vector2 center, out float drawAngle, W, H);
            // The arrow fades over the last 0.6 s of the window. At 2.2 s elapsed it is drawn at
            // half opacity.
            float fade = Mathf.Clamp01((HurtShow - (Time.time - HurtT)) / 0.6f);
            // The arrow's size pulses ±10% around 64 px.
            float box = 64f * (1 + 0.1f * Mathf.Sin(Time.time * 10));
            int hd = Mathf.RoundToInt(Vector3.Distance(gm.PlayerPosition, a.transform.position));
            // Level and the behind flag share one key (level × 2 + flag). Level 7 behind gives 15,
            // level 7 in front gives 14.
            if (!hurtMemo.Is(hd, a.data.level * 2 + (behind ? 1 : 0), 0, 0, null, null, a.species.name, null))
                hurtMemo.text = UIKit.Col(L.T("<b>¡Te ataca!</b> ") + a.species.name + " " + L.T("Nv ") + a.data.level + " · " + hd + " m" + (behind ? L.T(" · detrás de ti") : ""),
                    new Color(1f, 0.35f, 0.3f));
            GUIStyle stH = UIKit.Variant(UIKit.Small, TextAnchor.MiddleCenter);
            Vector2 hurtSize = stH.CalcSize(UIKit.TempContent(hurtMemo.text));
            Vector2 hLabelPos;
            if (behind)
            {
                hLabelPos = new Vector2(center.x + hurtSize.x / 2f + 46f, center.y);
            }
            else
            {
                Vector2 dir = EdgeDir(wp, sp, gx, gy, W, H);
                // This ellipse (0.42 W × 0.38 H) is wider than the goal arrow's, so the two rings
                // sit apart.
                float ex = W * 0.42f, ey = H * 0.38f;
                float k = 1f / Mathf.Sqrt(dir.x * dir.x / (ex * ex) + dir.y * dir.y / (ey * ey));
                center = new Vector2(W / 2f, H / 2f) + dir * k;
                drawAngle = Mathf.Atan2(dir.x, -dir.y) * Mathf.Rad2Deg;
                hLabelPos = center - dir * 58f;
            }
            HurtBehind = behind;
            // The bounds use a fixed 72 px box, which covers the largest pulse of 70.4 px.
            Rect hBox = new Rect(center.x - 36f, center.y - 36f, 72f, 72f);
            Rect hCard = new Rect(hLabelPos.x - hurtSize.x / 2f - 8, hLabelPos.y - 13, hurtSize.x + 16, 26);
            Rect hBound = Rect.MinMaxRect(Mathf.Min(hBox.xMin, hCard.xMin), Mathf.Min(hBox.yMin, hCard.yMin),
                Mathf.Max(hBox.xMax, hCard.xMax), Mathf.Max(hBox.yMax, hCard.yMax));
            Vector2 hShift = PushOut(hBound, W, H);
            center += hShift;
            hLabelPos += hShift;
            hBound.position += hShift;
            HurtArrowFrame = Time.frameCount;
            // Records whether the attacker's box still overlaps a panel after the push.
            HurtArrowOverPanel = OverPanel(hBound);
            HurtArrowCenter = center;
            DrawRotated(ArrowTex(), new Rect(center.x - box / 2f, center.y - box / 2f, box, box), drawAngle, new Color(1f, 0.2f, 0.15f, fade));
            UIKit.Fill(new Rect(hLabelPos.x - hurtSize.x / 2f - 8, hLabelPos.y - 13, hurtSize.x + 16, 26), new Color(0, 0, 0, 0.6f * fade));
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, fade);
            GUI.Label(new Rect(hLabelPos.x - 300, hLabelPos.y - 13, 600, 26), hurtMemo.text, stH);
            GUI.color = prev;
        }

        /// <summary>
        /// Signed horizontal angle from the camera's flattened forward to the point. Positive
        /// values are clockwise seen from above (to the right).
        /// </summary>
        float FlatAngle(Vector3 world)
        {
            Vector3 f = cam.transform.forward;
            f.y = 0f;
            Vector3 d = world - cam.transform.position;
            d.y = 0f;
            // If the camera looks straight down or the point is directly above or below it, the
            // angle is reported as 0, which counts as ahead.
            if (f.sqrMagnitude < 0.0001f || d.sqrMagnitude < 0.0001f) return 0f;
            return Vector3.SignedAngle(f, d, Vector3.up);
        }

        /// <summary>Posición y rotación de la flecha para un objetivo a la espalda; false si no
        /// está detrás. El umbral son ±110° respecto a la mirada de la cámara.</summary>
        bool EdgeBehind(Vector3 world, out Vector2 pos, out float ang, float W, float H)
        {
            float side = FlatAngle(world);
            pos = default;
            ang = 180f;
            if (Mathf.Abs(side) <= 110f) return false;
            // t goes from 0 straight behind to ±1 at 110°. At 145°, t = 0.5: the arrow sits 0.08 W
            // right of centre and is tilted to 162.5°.
            float t = Mathf.Clamp01((180f - Mathf.Abs(side)) / 70f) * Mathf.Sign(side);
            pos = new Vector2(W / 2f + t * W * 0.16f, H - 56f);
            ang = 180f - t * 35f;
            return true;
        }

        /// <summary>Dirección desde el centro de la pantalla hacia <paramref name="world"/>; si
        /// está detrás de la cámara, según su ángulo en el plano horizontal.</summary>
        Vector2 EdgeDir(Vector3 world, Vector3 sp, float x, float y, float W, float H)
        {
            Vector2 v;
            // Behind the camera the projection is unusable, so the flat angle gives the direction:
            // 0° points up, 90° right.
            if (sp.z <= 0)
            {
                float a = FlatAngle(world) * Mathf.Deg2Rad;
                v = new Vector2(Mathf.Sin(a), -Mathf.Cos(a));
            }
            else v = new Vector2(x - W / 2f, y - H / 2f);
            // A target exactly at the centre would give a zero vector, so it points down instead.
            if (v.sqrMagnitude < 0.0001f) v = Vector2.down;
            return v.normalized;
        }

        /// <summary>
        /// Labels the commander and the bounty board. The commander gets an extra reward line when
        /// he has news; the board shows a second line while no bounty is active.
        /// </summary>
        void NpcLabels(GameManager gm)
        {
            if (cam == null || gm.Missions == null) return;
            MissionSystem ms = gm.Missions;
            // Index 0 and 1 select each NPC's own pair of memos.
            NpcLabel(gm, ms.CommanderPos + Vector3.up * 2.3f, Story.GiverName, ms.CommanderHasNews ? L.T("¡Recompensa!") : null, 0);
            NpcLabel(gm, ms.BoardPos + Vector3.up * 2.7f, Story.BoardName, gm.Profile.bountyActive ? null : L.T("Encargos disponibles"), 1);
        }

        readonly TextMemo[] npcNameMemo = { new TextMemo(), new TextMemo() };
        readonly TextMemo[] npcExtraMemo = { new TextMemo(), new TextMemo() };
        void NpcLabel(GameManager gm, Vector3 world, string name, string extra, int npc)
        {
            // Labels appear only within 45 m and in front of the camera.
            if (Vector3.Distance(gm.PlayerPosition, world) > 45f) return;
            Vector3 sp = cam.WorldToScreenPoint(world);
            if (sp.z <= 0) return;
            float sc = UIKit.Scale;
            float gx = sp.x / sc, gy = (Screen.height - sp.y) / sc;
            GUIStyle tag = UIKit.Variant(UIKit.Small, TextAnchor.MiddleCenter);
            TextMemo nm = npcNameMemo[npc];
            if (!nm.Is(0, 0, 0, 0, null, null, name, null)) nm.text = "<b>" + name + "</b>";
            GUI.Label(new Rect(gx - 150, gy - 26, 300, 24), nm.text, tag);
            if (extra != null)
            {
                TextMemo nx = npcExtraMemo[npc];
                if (!nx.Is(0, 0, 0, 0, null, null, extra, null)) nx.text = UIKit.Col(extra, MiniMap.GoalColor);
                GUI.Label(new Rect(gx - 150, gy - 50, 300, 24), nx.text, tag);
            }
        }

        // ---------------- ayuda ----------------
        void HelpHint(float W)
        {
            // The style is created on first use and kept in the field.
            if (hintStyle == null) hintStyle = UIKit.Variant(UIKit.Small, TextAnchor.MiddleCenter);
            Rect r = new Rect(W - 170f, 20f, 150f, 28f);
            UIKit.Fill(r, new Color(0f, 0f, 0f, 0.45f));
            GUI.Label(r, L.T("F1: controles"), hintStyle);
        }

        /// <summary>
        /// The help text is cached statically with the debug flag it was built for.
        /// </summary>
        static string helpText;
        static bool helpDebug;
        void Help(float W)
        {
            Rect r = new Rect(W - 400f, 20f, 380f, 676f);
            GUI.Box(r, GUIContent.none, UIKit.Panel);
            // el texto cambia con el modo de pruebas (F2-F10 lo muestran): rehacerlo cuando cambie
            bool dbg = GameManager.DebugKeys;
            // The text is rebuilt when the debug-keys flag flips, which adds or removes the
            // test-key line.
            if (helpText == null || helpDebug != dbg)
            {
                helpDebug = dbg;
                helpText = L.T("<b>Controles</b>  ") + UIKit.Col(L.T("(F1 oculta)"), Color.gray) + "\n" +
                    L.T("WASD  moverse\nRatón  cámara · Rueda  zoom\nShift  correr / turbo\nEspacio  saltar (voladoras: mantener = planear)\n") +
                    L.T("Clic izq.  disparar (en bestia)\nE  hangar / hablar / tablón\nF  subir / bajar de la bestia\n") +
                    L.T("1 / 2  arma principal / secundaria\nC  invocar a tu bestia (a pie) · golpe cuerpo a cuerpo (montado; mantén = cargado)\nQ / 3 / 4  habilidades (elígelas en Talentos)\nCtrl  dash · Clic der.  bloquear (justo a tiempo = contraataque)\nTab / clic de rueda  fijar objetivo (mira «Fijar objetivo» en Opciones)\nR  sobrecarga + definitivo de la especie (sinc. 100%)\nH  ataque combinado con tu compañera (las dos al 100%)\nT  domar (mantener)\nG  orden al compañero\nZ / X / V  gadgets del piloto\nK  restaurar piezas (Mecánico)\nB  modo del dron\nM  mapa\nJ  guía del juego\nP  modo foto\nEsc  pausa y opciones\n") +
                    (dbg ? UIKit.Col(L.T("Pruebas: F2 leviatán · F3 clima · F4 defensa · F5 misión · F6 legendaria · F7 rival · F8 hora · F9 titán · F10 recursos"), Color.gray) : "");
            }
            GUI.Label(new Rect(r.x + 16f, r.y + 10f, 350f, 656f), helpText, UIKit.Small);
        }

        // ---------------- domar ----------------
        void TameBar(GameManager gm, float W, float H)
        {
            // Draws the taming progress bar under the screen centre, with the success chance and,
            // when the profile has the "do_lectura" commander unlock, the potential.
            BeastController t = gm.TameTarget;
            Rect r = new Rect((W - 520f) / 2f, H / 2f + 70f, 520f, 64f);
            GUI.Box(r, GUIContent.none, UIKit.Panel);
            // A non-negative potential gets an explicit plus sign: 0.15 reads "+15%", while −0.1
            // reads "-10%".
            string potentialText = Commander.Has(gm.Profile, "do_lectura")
                ? UIKit.Col(L.T("  · potencial ") + BeastData.PotentialName(gm.TamePotential(t)) + " (" + (gm.TamePotential(t) >= 0 ? "+" : "") + Mathf.RoundToInt(gm.TamePotential(t) * 100) + "%)", new Color(0.5f, 1f, 0.55f)) : "";
            GUI.Label(new Rect(r.x + 16, r.y + 6, r.width - 32, 26),
                L.T("Domando a <b>") + t.species.name + "</b>  " + UIKit.Col(L.T("éxito ") + Mathf.RoundToInt(gm.TameChance(t) * 100) + L.T("%  · no recibas daño"), Color.gray) + potentialText, UIKit.Small);
            // Fill comes straight from gm.TameProgress.
            UIKit.Bar(new Rect(r.x + 16, r.y + 34f, r.width - 32, 18f), gm.TameProgress, new Color(0.3f, 0.9f, 1f), null);
        }

        // ---------------- panel del compañero de equipo ----------------
        readonly TextMemo partyMemo = new TextMemo();
        /// <summary>
        /// The name and health memo lists grow together inside CompanionPanel, one pair per
        /// companion row.
        /// </summary>
        readonly List<TextMemo> companionNameMemo = new List<TextMemo>();
        readonly List<TextMemo> companionHpMemo = new List<TextMemo>();
        static string companionBroken, companionComing;
        List<BeastData> companionCache;
        PlayerProfile companionProfile;
        /// <summary>
        /// Draws one row per companion above the beast or pilot panel. Each row shows the name and
        /// level, then either a live health bar or a disabled/arriving line.
        /// </summary>
        void CompanionPanel(GameManager gm, float H)
        {
            if (companionCache == null || companionFrame != Time.frameCount || companionProfile != gm.Profile)
            {
                companionCache = gm.Profile.CompanionList();
                companionFrame = Time.frameCount;
                companionProfile = gm.Profile;
            }
            List<BeastData> comp = companionCache;
            if (comp.Count == 0) return;
            float rowH = 52f, h = 34f + rowH * comp.Count;
            // The panel's bottom edge sits 12 px above the beast panel (H − 300) or the pilot
            // panel (H − 130).
            float y = gm.Piloting && gm.Deployed != null ? H - 312f : H - 142f;
            Rect r = new Rect(20f, y - h, 440f, h);
            GUI.Box(r, GUIContent.none, UIKit.Panel);
            CompanionMode cmode = (CompanionMode)gm.Profile.companionMode;
            int gSlots = Guilds.CompanionSlots(gm.Profile);
            // The counts include the player's own beast. Two companions with three slots read
            // "PARTY 3/4".
            if (!partyMemo.Is(comp.Count, gSlots, (int)cmode, 0, null, null, null, null))
                partyMemo.text = UIKit.Col(L.T("PARTY ") + (comp.Count + 1) + "/" + (Mathf.Max(comp.Count, gSlots) + 1) + "   ", UIKit.Cyan) +
                    UIKit.Col("[G] " + CompanionAI.ModeName(cmode), MiniMap.GoalColor);
            GUI.Label(new Rect(r.x + 16, r.y + 6, 410, 24), partyMemo.text, UIKit.Small);

            for (int i = 0; i < comp.Count; i++)
            {
                BeastData d = comp[i];
                float ry = r.y + 30f + rowH * i;
                // Memo lists are extended on demand so index i is valid in both.
                while (companionNameMemo.Count <= i)
                {
                    companionNameMemo.Add(new TextMemo());
                    companionHpMemo.Add(new TextMemo());
                }
                string cName = d.DisplayName;
                TextMemo cnm = companionNameMemo[i];
                if (!cnm.Is(d.level, 0, 0, 0, null, null, cName, null))
                    cnm.text = "<b>" + cName + "</b>  " + UIKit.Col(L.T("Nv ") + d.level, Color.gray);
                GUI.Label(new Rect(r.x + 16, ry, 410, 22), cnm.text, UIKit.Small);
                BeastController live = gm.CompanionOf(d);
                if (live != null)
                {
                    int chp = Mathf.CeilToInt(live.hp);
                    TextMemo chm = companionHpMemo[i];
                    if (!chm.Is(chp, 0, 0, 0, null, null, null, null))
                        chm.text = L.T("Vida ") + chp;
                    UIKit.Bar(new Rect(r.x + 16, ry + 24f, 408, 16f), live.hp / live.stats.maxHp, new Color(0.3f, 0.85f, 0.35f), chm.text);
                }
                else
                {
                    if (companionBroken == null)
                    {
                        companionBroken = UIKit.Col(L.T("Inutilizada: repárala en el hangar"), new Color(1f, 0.5f, 0.4f));
                        companionComing = UIKit.Col("Llegando...", new Color(1f, 0.5f, 0.4f));
                    }
                    // Without a live controller, a stored health fraction at or below 0.001 means
                    // disabled; any other value means the companion is still arriving.
                    GUI.Label(new Rect(r.x + 16, ry + 22f, 408, 22f),
                        d.hpFraction <= 0.001f ? companionBroken : companionComing, UIKit.Small);
                }
            }
        }

        // ---------------- avisos enormes (evolución) ----------------
        // Cada uno se queda en pantalla hasta su propio BigUntil.
        GUIStyle bigTitle, bigSub;

        /// <summary>
        /// Draws the large centred notice with its title and optional wrapped subtitle, and records
        /// its rect for CollectPanels.
        /// </summary>
        void BigNotice(GameManager gm, float W, float H)
        {
            if (bigTitle == null)
            {
                bigTitle = new GUIStyle(UIKit.Big) { fontSize = 50, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true };
                bigSub = new GUIStyle(UIKit.Big) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true, wordWrap = true };
                bigSub.normal.textColor = Color.white;
            }
            // The title colour is set every call because each notice can bring its own BigColor.
            bigTitle.normal.textColor = gm.BigColor;
            // Fades over the last 2/3 s: with 1/3 s left, alpha is 0.5.
            float a = Mathf.Clamp01((gm.BigUntil - Time.time) * 1.5f);
            Color prev = GUI.color;
            GUI.color = new Color(1, 1, 1, a);
            float bw = 900f, bx = W / 2 - bw / 2, by = H * 0.24f;
            float subH = string.IsNullOrEmpty(gm.BigSub) ? 0 : bigSub.CalcHeight(UIKit.TempContent(gm.BigSub), bw - 40);
            float boxH = 76f + subH + 14;
            // The rect and the frame are stored here and read by CollectPanels on later frames.
            bigRect = new Rect(bx, by, bw, boxH);
            bigRectFrame = Time.frameCount;
            UIKit.Fill(new Rect(bx, by, bw, boxH), new Color(0.03f, 0.04f, 0.07f, 0.88f));
            UIKit.Fill(new Rect(bx, by, bw, 4), gm.BigColor);
            GUI.Label(new Rect(bx, by + 8, bw, 64), gm.BigTitle, bigTitle);
            if (subH > 0)
                GUI.Label(new Rect(bx + 20, by + 76, bw - 40, subH), gm.BigSub, bigSub);
            GUI.color = prev;
        }
        Rect bigRect;

        // ---------------- toasts ----------------
        public static void DrawToasts(GameManager gm, float W, float y)
        {
            // Toasts stack downward from y with a 6 px gap; each fades over its last half-second.
            foreach (GameManager.ToastMsg t in gm.Toasts)
            {
                float timeLeft = t.time - Time.time;
                Color prev = GUI.color;
                GUI.color = new Color(1, 1, 1, Mathf.Clamp01(timeLeft * 2f));
                Vector2 sz = UIKit.Toast.CalcSize(UIKit.TempContent(t.text));
                // Width is capped at 900 px. Longer text wraps, and the height grows to the
                // wrapped height plus 12 px, at least 38 px.
                float w = Mathf.Min(sz.x + 30f, 900);
                float hh = 38f;
                if (sz.x + 30f > 900f)
                    hh = Mathf.Max(38f, UIKit.Toast.CalcHeight(UIKit.TempContent(t.text), w) + 12f);
                GUI.Label(new Rect((W - w) / 2f, y, w, hh), t.text, UIKit.Toast);
                GUI.color = prev;
                y += hh + 6f;
            }
        }

        // ---------------- reclutamiento: ficha ----------------
        static bool IntroShowing(GameManager gm)
        {
            // The same test gates GoalArrow and the toast offset, so the card, the arrow and the
            // toasts agree on when it is showing.
            return gm.IntroBeast != null && !gm.Piloting && Time.time < gm.IntroUntil && !gm.HangarOpen && !gm.DialogOpen;
        }

        /// <summary>
        /// Draws the recruitment card with the beast's name in capitals and the board prompt,
        /// fading over the last 2/3 s before IntroUntil.
        /// </summary>
        void BeastIntro(GameManager gm, float W, float H)
        {
            if (introName == null)
            {
                introName = new GUIStyle(UIKit.Big) { fontSize = 52, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true };
                introName.normal.textColor = UIKit.Accent;
                introSub = new GUIStyle(UIKit.Big) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true };
                introSub.normal.textColor = Color.white;
            }

            BeastController b = gm.IntroBeast;
            float a = Mathf.Clamp01((gm.IntroUntil - Time.time) * 1.5f);
            Color prev = GUI.color;
            GUI.color = new Color(1, 1, 1, a);

            // altura fija: nombre + subtítulo caben siempre
            float boxTop = IntroTop, boxH = IntroHeight;
            // The card has a fixed height, so toasts placed below it never overlap it.
            UIKit.Fill(new Rect(W / 2 - 340, boxTop, 680, boxH), new Color(0.03f, 0.04f, 0.07f, 0.88f));
            // A null data shows an empty name instead of failing.
            GUI.Label(new Rect(W / 2 - 340, boxTop + 4, 680, 64), (b.data != null ? b.data.DisplayName : "").ToUpper(), introName);
            GUI.Label(new Rect(W / 2 - 340, boxTop + 66, 680, 40), L.T("[F] Súbete"), introSub);

            GUI.color = prev;
        }
    }
}
