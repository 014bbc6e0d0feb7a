using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace MecaBestias
{
    /// <summary>
    /// Controles táctiles virtuales (móviles): volante virtual + botones en pantalla.
    /// Se activa sola en dispositivos táctiles o si el jugador lo pone en Opciones (Settings.TouchMode).
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public class TouchControls : MonoBehaviour
    {
        /// <summary>
        /// Lets Boot skip creating a second object if one already exists.
        /// </summary>
        static TouchControls instance;

        /// <summary>¿Están activos los controles táctiles ahora mismo?</summary>
        public static bool Active { get; private set; }

        /// <summary>Volante virtual del touch.</summary>
        public static Vector2 Move { get; private set; }
        /// <summary>Mira virtual por arrastre.</summary>
        public static Vector2 Look { get; private set; }
        /// <summary>Disparo.</summary>
        public static bool Fire { get; private set; }

        /// <summary>
        /// Both queries return false while the controls are inactive, even though the sets are also
        /// cleared on those frames.
        /// </summary>
        public static bool Held(GKey k) { return Active && held.Contains(k); }
        /// <summary>
        /// True only on the first frame a key appears in held, because Down is filled from held
        /// minus prevHeld at the end of Update.
        /// </summary>
        public static bool Down(GKey k) { return Active && down.Contains(k); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (instance != null) return;
            GameObject go = new GameObject("ControlesTactiles");
            // The object survives scene changes, so instance stays non-null and Boot never builds
            // a duplicate.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<TouchControls>();
        }

        public static bool IsTouchDevice
        {
            // A desktop with both a touchscreen and a mouse does not count, so automatic mode
            // leaves the controls off there.
            get { return Application.isMobilePlatform || (Touchscreen.current != null && Mouse.current == null); }
        }

        /// <summary>
        /// c is the centre in GUI pixels (origin top-left) and r is the hit and draw radius.
        /// </summary>
        class Btn { public GKey key; public string label; public Vector2 c; public float r; public bool fire; public bool toggle; }
        /// <summary>
        /// ended covers both Ended and Canceled, so a cancelled touch releases its role the same
        /// way a lifted one does.
        /// </summary>
        struct Ptr { public int id; public Vector2 pos; public bool began; public bool ended; }

        List<Btn> buttons = new List<Btn>();
        /// <summary>
        /// Entries persist while the finger stays down, so a finger keeps its role even after it
        /// slides off its button.
        /// </summary>
        Dictionary<int, int> owner = new Dictionary<int, int>();       // dedo -> índice de botón (-1 stick, -2 zona mirada)
        Dictionary<int, Vector2> last = new Dictionary<int, Vector2>(); // posición anterior de cada dedo
        /// <summary>
        /// prevHeld holds the previous frame's held set and is used for edge detection and the
        /// weapon toggle.
        /// </summary>
        static HashSet<GKey> held = new HashSet<GKey>(), down = new HashSet<GKey>(), prevHeld = new HashSet<GKey>();
        Vector2 stickCenter, stickPos;
        bool stickOn;
        List<Ptr> ptrs = new List<Ptr>();

        static bool MenusOpen(GameManager gm)
        {
            // A missing GameManager counts as a menu being open, so the controls stay off until
            // one exists.
            return gm == null || gm.InTitle || gm.HangarOpen || gm.DialogOpen || OptionsUI.IsOpen || gm.ShowMap || PhotoMode.Active;
        }

        bool weaponTwo;
        float scale;

        void AddButton(GKey k, string l, float x, float y, float r, bool fire = false)
        {
            buttons.Add(new Btn { key = k, label = l, c = new Vector2(x, y), r = r, fire = fire });
        }

        void Layout()
        {
            // The scale is the shorter screen side over 720, clamped to 0.6–2.5. For example,
            // 1080x2400 gives 1.5, so s = 105 px.
            scale = Mathf.Clamp(Mathf.Min(Screen.width, Screen.height) / 720f, 0.6f, 2.5f);
            float W = Screen.width, H = Screen.height, s = 70f * scale;
            buttons.Clear();

            // This button carries GKey.Jump but has fire set, so Update raises Fire for it instead
            // of holding Jump. The hit test takes the first circle that matches, so list order
            // decides overlaps.
            AddButton(GKey.Jump,      L.T("Disparar"),   W - 2f*s,   H - 2f*s,   1.35f*s, true);   // grande, esquina inferior
            AddButton(GKey.Jump,      L.T("Saltar"),     W - 4.3f*s, H - 1.2f*s, 0.85f*s);
            AddButton(GKey.Sprint,    L.T("Turbo"),      W - 4.6f*s, H - 3.2f*s, 0.8f*s);
            AddButton(GKey.Special,   L.T("Especial"),   W - 3.2f*s, H - 4.6f*s, 0.8f*s);
            AddButton(GKey.Overdrive, L.T("Sobrecarga"), W - 1.3f*s, H - 4.6f*s, 0.8f*s);
            AddButton(GKey.Interact,  L.T("Hablar"),     W - 1.1f*s, H - 6.6f*s, 0.7f*s);
            AddButton(GKey.Mount,     L.T("Montar"),     W - 2.7f*s, H - 6.6f*s, 0.7f*s);
            AddButton(GKey.Tame,      L.T("Domar"),      W - 4.3f*s, H - 6.6f*s, 0.7f*s);
            AddButton(GKey.Weapon1,   L.T("Arma 1/2"),   W - 5.9f*s, H - 6.6f*s, 0.7f*s);

            // The second row runs along the top edge from the right. With W = 1280 and s = 70,
            // centres fall at x = 1217, 1126, 1035 and so on.
            float r = 0.55f * s, y = 0.75f * s, x = W - 0.9f * s, step = 1.3f * s;
            AddButton(GKey.Escape, L.T("Pausa"), x, y, r); x -= step;
            AddButton(GKey.Map, L.T("Mapa"), x, y, r); x -= step;
            AddButton(GKey.Summon, L.T("Invocar"), x, y, r); x -= step;
            AddButton(GKey.Order, L.T("Orden"), x, y, r); x -= step;
            AddButton(GKey.Gadget1, L.T("Gadget 1"), x, y, r); x -= step;
            AddButton(GKey.Gadget2, L.T("Gadget 2"), x, y, r); x -= step;
            AddButton(GKey.Gadget3, L.T("Gadget 3"), x, y, r); x -= step;
            AddButton(GKey.DroneMode, L.T("Dron"), x, y, r); x -= step;
            // Added last, so the indices of every other button do not depend on the feature flag.
            if (Content.On(Content.Feature.ModoFoto)) AddButton(GKey.Photo, L.T("Foto"), x, y, r);
        }

        void ReadPointers()
        {
            ptrs.Clear();
            if (Touchscreen.current != null)
            {
                foreach (TouchControl t in Touchscreen.current.touches)
                {
                    TouchPhase ph = t.phase.ReadValue();
                    // A None phase marks an unused touch slot.
                    if (ph == TouchPhase.None) continue;
                    // The Input System measures y from the bottom; flipping it matches the GUI
                    // space used by the button centres and OnGUI.
                    Vector2 p = t.position.ReadValue(); p.y = Screen.height - p.y;
                    ptrs.Add(new Ptr { id = t.touchId.ReadValue(), pos = p,
                        began = ph == TouchPhase.Began, ended = ph == TouchPhase.Ended || ph == TouchPhase.Canceled });
                }
            }
            // Emulación con ratón: botón izquierdo = un toque.
            if (ptrs.Count == 0 && !IsTouchDevice && Mouse.current != null)
            {
                Mouse m = Mouse.current;
                Vector2 p = m.position.ReadValue(); p.y = Screen.height - p.y;
                // The mouse is kept on its release frame too, so the ended branch in Update
                // removes its fixed id 999.
                if (m.leftButton.isPressed || m.leftButton.wasReleasedThisFrame)
                    ptrs.Add(new Ptr { id = 999, pos = p, began = m.leftButton.wasPressedThisFrame, ended = m.leftButton.wasReleasedThisFrame });
            }
        }

        void Update()
        {
            var gm = GameManager.Instance;
            // TouchMode 1 forces the controls on and 0 means automatic; any other value keeps them
            // off.
            Active = (Settings.TouchMode == 1 || (Settings.TouchMode == 0 && IsTouchDevice)) && !MenusOpen(gm);

            // held must be copied before it is cleared, or the edge detection and weapon toggle
            // would see an empty previous frame.
            prevHeld.Clear(); prevHeld.UnionWith(held); held.Clear(); down.Clear();
            Move = Vector2.zero; Look = Vector2.zero; Fire = false;

            // Dropping assignments means a finger held through a menu gets a fresh role when the
            // controls return.
            if (!Active) { owner.Clear(); last.Clear(); stickOn = false; return; }

            // Rebuilt every frame so rotation or resizing moves the buttons at once.
            Layout();
            ReadPointers();
            // El stick empieza en la mitad izquierda: la esquina no,
            // ahí están disparar / turbo / saltar y el volante los taparía.
            float R = 110f * scale;

            foreach (var pr in ptrs)
            {
                // An unknown id also gets a role, such as a finger already down when the controls
                // switched on.
                if (pr.began || !owner.ContainsKey(pr.id))
                {
                    // asigna el dedo a un botón o a su zona
                    int idx = -2;
                    for (int i = 0; i < buttons.Count; i++)
                        if ((pr.pos - buttons[i].c).sqrMagnitude <= buttons[i].r * buttons[i].r) { idx = i; break; }
                    // Outside every button, a touch in the left 40% and below the top 35% becomes
                    // the stick. Anywhere else it stays -2, the look area.
                    if (idx == -2 && pr.pos.x < Screen.width * 0.40f && pr.pos.y > Screen.height * 0.35f)
                    {
                        idx = -1;                // empieza a mover: el stick aparece aquí
                        // Every new stick finger re-centres the stick where it landed.
                        stickCenter = pr.pos; stickOn = true;
                    }
                    owner[pr.id] = idx;
                    last[pr.id] = pr.pos;
                }
                int o = owner[pr.id];

                // An ending pointer does nothing else this frame, and it hides the stick only if
                // it owned it.
                if (pr.ended) { owner.Remove(pr.id); last.Remove(pr.id); if (o == -1) stickOn = false; continue; }

                if (o == -1)
                {
                    stickPos = pr.pos;
                    // With R = 110 at scale 1, a finger 55 px right of centre gives x = 0.5.
                    // Negating y makes upward on screen positive.
                    Vector2 d = (pr.pos - stickCenter) / R;
                    d.y = -d.y;
                    Move = Vector2.ClampMagnitude(d, 1f);
                    // Pushing past 0.92 of full deflection also holds Sprint.
                    if (Move.magnitude > 0.92f) held.Add(GKey.Sprint);
                }
                else if (o == -2)       // zona de mirada
                {
                    Vector2 dd = pr.pos - last[pr.id];
                    // The pixel movement since last frame is scaled by 0.35, and several look
                    // fingers add together.
                    Look += new Vector2(dd.x, -dd.y) * 0.35f;
                }
                else
                {
                    var b = buttons[o];
                    if (b.fire) Fire = true;
                    else if (b.key == GKey.Weapon1)
                    {
                        // The toggle flips only when neither weapon key was held last frame, so
                        // holding the button does not flip it every frame.
                        if (!prevHeld.Contains(GKey.Weapon1) && !prevHeld.Contains(GKey.Weapon2)) weaponTwo = !weaponTwo;
                        held.Add(weaponTwo ? GKey.Weapon2 : GKey.Weapon1);
                    }
                    else held.Add(b.key);
                    // arrastrar sobre el botón de disparo también mira
                    if (b.fire) { Vector2 dd = pr.pos - last[pr.id]; Look += new Vector2(dd.x, -dd.y) * 0.35f; }
                }
                // Storing the position after processing keeps each look delta to one frame.
                last[pr.id] = pr.pos;
            }

            foreach (GKey k in held) if (!prevHeld.Contains(k)) down.Add(k);
        }

        void OnGUI()
        {
            // OnGUI runs for several event types; drawing only on Repaint avoids repeated work per
            // frame.
            if (!Active || Event.current.type != EventType.Repaint) return;
            // Created once on first draw and shared through a static field.
            if (circle == null) circle = MakeCircle(128);
            GUI.depth = -5;

            var style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = Mathf.RoundToInt(15f * scale), wordWrap = true };
            for (int i = 0; i < buttons.Count; i++)
            {
                var b = buttons[i];
                // Lit while any finger owns this index, so the two Jump-keyed buttons highlight
                // separately.
                bool pressed = owner.ContainsValue(i);
                GUI.color = b.fire ? new Color(1f, 0.45f, 0.3f, pressed ? 0.75f : 0.45f)
                                   : new Color(1f, 1f, 1f, pressed ? 0.55f : 0.28f);
                Rect rr = new Rect(b.c.x - b.r, b.c.y - b.r, b.r * 2f, b.r * 2f);
                GUI.DrawTexture(rr, circle);
                GUI.color = Color.white;
                string label = b.key == GKey.Weapon1 ? (weaponTwo ? L.T("Arma 2") : L.T("Arma 1")) : b.label;
                GUI.Label(rr, label, style);
            }

            if (stickOn)
            {
                float R = 110f * scale;
                GUI.color = new Color(1f, 1f, 1f, 0.25f);
                GUI.DrawTexture(new Rect(stickCenter.x - R, stickCenter.y - R, R * 2f, R * 2f), circle);
                // The knob follows the finger but stays within radius R of the centre.
                Vector2 kn = stickCenter + Vector2.ClampMagnitude(stickPos - stickCenter, R);
                float kr = 45f * scale;
                GUI.color = new Color(1f, 1f, 1f, 0.6f);
                GUI.DrawTexture(new Rect(kn.x - kr, kn.y - kr, kr * 2f, kr * 2f), circle);
            }
            else
            {
                GUI.color = new Color(1f, 1f, 1f, 0.6f);
                GUI.Label(new Rect(20f * scale, Screen.height - 60f * scale, Screen.width * 0.35f, 40f * scale),
                    L.T("Toca y arrastra aquí para moverte"), style);
            }
            GUI.color = Color.white;
        }

        static Texture2D circle;
        static Texture2D MakeCircle(int n)
        {
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            Color[] px = new Color[n * n];
            // c is the pixel centre; d is 0 at the centre and 1 at the edge.
            float c = (n - 1) / 2f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    // Alpha is full until about 1/64 from the edge when n is 128, then fades to 0,
                    // which softens the rim.
                    float a = Mathf.Clamp01((1f - d) * n * 0.5f);
                    // The outer 12% keeps full alpha and the inside 0.55, drawing a brighter ring.
                    float ring = d > 0.88f ? 1f : 0.55f;
                    px[y * n + x] = new Color(1f, 1f, 1f, a * ring);
                }
            t.SetPixels(px);
            // Apply uploads the pixel changes so the texture can be drawn.
            t.Apply();
            return t;
        }
    }
}
