using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Cimiento visual de MecaBestias. Toda pantalla se dibuja con coordenadas de
    /// referencia de 1080 de alto: sin ningún píxel fijo, igual a 16:9 que a 21:9.</summary>
    public static class UIKit
    {
        public const float RefHeight = 1080f;

        static bool ready;

        /// <summary>Factor de píxel real → píxel de referencia.</summary>
        public static float Scale => Screen.height / RefHeight;

        /// <summary>Ancho en coordenadas de referencia; el alto siempre es RefHeight.</summary>
        public static float W => Screen.width / Scale;

        public static float H => RefHeight;

        /// <summary>Al recargar dominio (Enter Play Mode sin reinicio) sobrevive el estado
        /// estático de la recarga anterior; aquí se garantiza que la paleta y las caches se reconstruyen.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Clearing ready makes the next Begin run Init, which rebuilds every public style.
            // Until then those styles are null.
            ready = false;
            barText = null;
            texCache.Clear();
            variants.Clear();
            colorTags.Clear();
        }

        public static readonly Color Accent = new Color(1f, 0.6f, 0.15f);
        public static readonly Color Cyan = new Color(0.3f, 0.85f, 1f);
        public static readonly Color Muted = new Color(0.62f, 0.67f, 0.74f);

        /// <summary>
        /// These stay null until the first Begin call.
        /// </summary>
        public static GUIStyle Panel, Label, Small, Title, Big, Center, Button, Tab, TabOn;
        public static GUIStyle Toast, Prompt, Hero, HeroShadow, BigButton;
        static GUIStyle barText;
        static readonly Dictionary<Color, Texture2D> texCache = new Dictionary<Color, Texture2D>();
        static readonly List<StyleVariant> variants = new List<StyleVariant>();
        static readonly GUIContent tempContent = new GUIContent();

        /// <summary>Estilo derivado de un estilo base SIN mutar el base. Las variantes se cachean
        /// por estilo base y parámetros: la misma petición devuelve siempre el mismo estilo.</summary>
        public static GUIStyle Variant(GUIStyle baseStyle, TextAnchor alignment, int fontSize = 0, int fontStyle = -1, int wordWrap = -1, int richText = -1)
        {
            for (int i = 0; i < variants.Count; i++)
            {
                StyleVariant v = variants[i];
                // A fontSize of 0 and a value of -1 for the other parameters mean "keep the base
                // value". For wordWrap and richText, 0 means false and any positive value means
                // true.
                if (v.baseStyle == baseStyle && v.alignment == alignment && v.fontSize == fontSize
                    && v.fontStyle == fontStyle && v.wordWrap == wordWrap && v.richText == richText)
                    return v.style;
            }

            // Copying the base style keeps shared styles such as Label unchanged for every other
            // caller.
            GUIStyle s = new GUIStyle(baseStyle) { alignment = alignment };
            if (fontSize > 0) s.fontSize = fontSize;
            if (fontStyle >= 0) s.fontStyle = (FontStyle)fontStyle;
            if (wordWrap >= 0) s.wordWrap = wordWrap != 0;
            if (richText >= 0) s.richText = richText != 0;
            variants.Add(new StyleVariant
            {
                baseStyle = baseStyle,
                style = s,
                alignment = alignment,
                fontSize = fontSize,
                fontStyle = fontStyle,
                wordWrap = wordWrap,
                richText = richText,
            });
            return s;
        }

        /// <summary>GUIContent reutilizable con solo texto (sin imagen ni tooltip).</summary>
        public static GUIContent TempContent(string text)
        {
            // The same instance is returned on every call, so its text is overwritten by the next
            // call and must not be kept across calls.
            tempContent.text = text;
            tempContent.image = null;
            tempContent.tooltip = string.Empty;
            return tempContent;
        }

        /// <summary>Llamar al inicio de cada OnGUI. A partir de aquí se dibuja en coordenadas de referencia.</summary>
        public static void Begin()
        {
            if (ready)
            {
                // Si el estilo o su textura de fondo se perdió, los estilos se reconstruyen.
                if (Panel == null || Panel.normal.background == null)
                    ready = false;
            }
            if (!ready) Init();

            float s = Scale;
            // All later GUI rects are multiplied by s. At 2560x1440, s is about 1.333 and W is
            // 1920. At 3440x1440, W is 2580 while H stays 1080.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
        }

        public static Texture2D Tex(Color c)
        {
            // Colours are keyed by exact float values. A cached texture that has been destroyed is
            // rebuilt and replaced.
            if (texCache.TryGetValue(c, out Texture2D cached) && cached != null)
                return cached;

            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            texCache[c] = t;
            return t;
        }

        static void Init()
        {
            ready = true;
            // Las variantes cacheadas derivan de los estilos anteriores: se descartan.
            variants.Clear();

            // Estilos derivados del skin por defecto y repintados a la paleta naranja/ceniza.
            Panel = new GUIStyle(GUI.skin.box);
            Panel.normal.background = Tex(new Color(0.05f, 0.07f, 0.10f, 0.88f));
            Panel.border = new RectOffset(2, 2, 2, 2);
            Panel.padding = new RectOffset(14, 14, 10, 10);

            Label = new GUIStyle(GUI.skin.label) { fontSize = 20, richText = true, wordWrap = true };
            Label.normal.textColor = new Color(0.92f, 0.94f, 0.96f);
            Small = new GUIStyle(Label) { fontSize = 17 };
            Small.normal.textColor = new Color(0.80f, 0.84f, 0.90f);
            Title = new GUIStyle(Label) { fontSize = 30, fontStyle = FontStyle.Bold, wordWrap = false };
            Title.normal.textColor = Accent;
            Big = new GUIStyle(Label) { fontSize = 24, fontStyle = FontStyle.Bold };
            Center = new GUIStyle(Label) { alignment = TextAnchor.MiddleCenter };
            Prompt = new GUIStyle(Label) { alignment = TextAnchor.MiddleCenter, fontSize = 22, fontStyle = FontStyle.Bold };
            Prompt.normal.background = Tex(new Color(0f, 0f, 0f, 0.55f));
            Toast = new GUIStyle(Label) { alignment = TextAnchor.MiddleCenter, fontSize = 20 };
            Toast.normal.background = Tex(new Color(0.05f, 0.08f, 0.12f, 0.80f));
            Toast.padding = new RectOffset(12, 12, 6, 6);

            Button = new GUIStyle(GUI.skin.button) { fontSize = 18, richText = true };
            Button.normal.background = Tex(new Color(0.18f, 0.24f, 0.32f, 1f));
            Button.hover.background = Tex(new Color(0.26f, 0.34f, 0.45f, 1f));
            Button.active.background = Tex(new Color(0.90f, 0.50f, 0.10f, 1f));
            Button.normal.textColor = Button.hover.textColor = Button.active.textColor = Color.white;
            Button.padding = new RectOffset(12, 12, 8, 8);

            // Hero: cifra grande, con su sombra.
            Hero = new GUIStyle(Label) { fontSize = 110, fontStyle = FontStyle.Bold, wordWrap = false };
            Hero.normal.textColor = Color.white;
            HeroShadow = new GUIStyle(Hero);
            HeroShadow.normal.textColor = new Color(0f, 0f, 0f, 0.75f);

            // Botón GRANDE, alineado a la izquierda.
            BigButton = new GUIStyle(Button) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            BigButton.padding = new RectOffset(28, 16, 10, 10);
            BigButton.normal.background = Tex(new Color(0.06f, 0.08f, 0.12f, 0.82f));
            BigButton.hover.background = Tex(new Color(0.90f, 0.50f, 0.10f, 0.95f));

            Tab = new GUIStyle(Button) { fontSize = 17 };
            Tab.padding = new RectOffset(6, 6, 8, 8);
            TabOn = new GUIStyle(Tab);
            TabOn.normal.background = TabOn.hover.background = Tex(new Color(0.90f, 0.50f, 0.10f, 1f));
        }

        /// <summary>Rectángulo liso a color (en coordenadas de referencia).</summary>
        public static void Fill(Rect r, Color c)
        {
            Color prev = GUI.color;
            // Multiplying by the current colour keeps any outer tint or fade. It is restored
            // afterwards so later draws are not tinted.
            GUI.color = prev * c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>Imagen de UI centrada y SIN deformar. Con cover llena el rectángulo y recorta
        /// lo sobrante; sin cover cabe entera.</summary>
        public static void Image(Rect r, Texture tex, float aspect, bool cover)
        {
            if (tex == null) return;
            float w = r.width, h = r.width / aspect;
            // With r = 400x300 and aspect 16/9, h = 225. With cover, h becomes 300 and w about
            // 533, and the extra width is clipped by the group. Without cover, 400x225 is kept and
            // centred 37.5 down.
            if (cover ? h < r.height : h > r.height) { h = r.height; w = r.height * aspect; }
            // The offsets are relative to r, because BeginGroup moves the origin to r's corner and
            // clips drawing to r.
            Rect dest = new Rect((r.width - w) * 0.5f, (r.height - h) * 0.5f, w, h);
            GUI.BeginGroup(r);
            GUI.DrawTexture(dest, tex, ScaleMode.StretchToFill);
            GUI.EndGroup();
        }

        /// <summary>Imagen dentro de un layout; el fondo cubre el espacio reservado.</summary>
        public static void LayoutImage(Texture tex, float width, float height, float aspect, bool cover)
        {
            // The space is reserved even without a texture, so the layout stays the same between
            // IMGUI's layout and repaint passes and nearby controls do not shift.
            Rect r = GUILayoutUtility.GetRect(width, height,
                GUILayout.Width(width), GUILayout.Height(height));
            if (tex == null) return;
            Fill(r, new Color(0, 0, 0, 0.35f));
            Image(r, tex, aspect, cover);
        }

        /// <summary>Icono de item respetando su proporción (no se estira).</summary>
        public static void Icon(Rect r, Texture tex)
        {
            if (tex != null)
                GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit);
        }

        /// <summary>Barra fina 0-1.</summary>
        public static void Bar(Rect r, float t, Color fill, string text = null)
        {
            Fill(r, new Color(0f, 0f, 0f, 0.6f));
            // A 2-pixel margin leaves the dark frame visible. t is clamped, so with a width of 200
            // and t = 1.5 the fill is 196.
            Fill(new Rect(r.x + 2f, r.y + 2f, (r.width - 4f) * Mathf.Clamp01(t), r.height - 4f), fill);

            if (!string.IsNullOrEmpty(text))
            {
                if (barText == null)
                {
                    barText = new GUIStyle(Small) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
                    barText.normal.textColor = Color.white;
                }
                // The font follows the bar height: a height of 20 gives 15, 10 is raised to 11,
                // and 30 is capped at 18. The shared style is changed on each call.
                barText.fontSize = Mathf.Clamp((int)(r.height * 0.75f), 11, 18);
                GUI.Label(r, text, barText);
            }
        }

        static readonly Dictionary<Color, string> colorTags = new Dictionary<Color, string>();

        public static string Col(string text, Color c)
        {
            if (!colorTags.TryGetValue(c, out string tag))
            {
                // The cache is limited to 512 distinct colours. Clearing it only means tags get
                // rebuilt when needed.
                if (colorTags.Count >= 512)
                    colorTags.Clear();
                // Only RGB is written, so the colour's alpha is dropped from the tag.
                tag = $"<color=#{ColorUtility.ToHtmlStringRGB(c)}>";
                colorTags[c] = tag;
            }
            return tag + text + "</color>";
        }

        public static string Ok(bool ok, string text)
            => Col((ok ? "● " : "○ ") + text, ok ? new Color(0.45f, 1f, 0.5f) : new Color(1f, 0.45f, 0.4f));

        sealed class StyleVariant
        {
            public GUIStyle baseStyle;
            public GUIStyle style;
            public TextAnchor alignment;
            public int fontSize;
            public int fontStyle;
            public int wordWrap;
            public int richText;
        }
    }

    /// <summary>Última cadena y firma usadas por un dibujador inmediato. Si la firma coincide, el
    /// texto guardado sigue valiendo y no hace falta reconstruirlo.</summary>
    public sealed class TextMemo
    {
        public string text;
        int ka, kb, kc;
        float kf;
        object ko, ko2;
        string ks, ks2;

        public bool Is(int a = 0, int b = 0, int c = 0, float f = 0f, object o = null, object o2 = null, string s = null, string s2 = null)
        {
            // Acierto solo si hay texto guardado y la firma coincide; si no, se guarda la firma nueva
            // y se invalida el texto para que el dibujador lo reconstruya.
            if (text != null && ka == a && kb == b && kc == c && kf == f && ko == o && ko2 == o2 && ks == s && ks2 == s2)
                return true;
            // The new signature is stored even on a miss, so a call with the same arguments after
            // text is set will hit.
            ka = a; kb = b; kc = c; kf = f; ko = o; ko2 = o2; ks = s; ks2 = s2;
            text = null;
            return false;
        }
    }
}

// Espacio de la interfaz: VideoTour lo importa.
namespace MecaBestias.UI { }
