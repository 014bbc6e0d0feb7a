using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // Todo el texto que ve el jugador pasa por aquí. En español no cambia nada.
    // Para traducir no hay que tocar el código: las frases van en Resources/Lang/en.txt.
    public static class L
    {
        // Clave de PlayerPrefs con la lengua elegida (1 = inglés, 0 = español).
        public const string PrefKey = "mb_lang";
        static bool init;
        static bool english;
        static Dictionary<string, string> en;

        // ¿Qué falta por traducir? Si está activo, se apunta lo que no tiene traducción.
        public static bool TrackMissing;
        public static bool En { get { if (!init) Init(); return english; } }
        public static string Code { get { return En ? "en" : "es"; } }
        public static IEnumerable<string> Missing => missing;

        // Reinicio de entrada: se olvida lo cargado y lo apuntado, y se vuelve a decidir la lengua.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Boot() { init = false; en = null; missing.Clear(); Init(); }

        static void Init()
        {
            // Init is marked done first, so a failure below still counts as initialised. Spanish
            // is the starting value.
            init = true; english = false;
            try
            {
                // Lo que manda es lo forzado desde fuera (el argumento -mblang o el enlace con ?lang=);
                // después la preferencia guardada y, sin ella, el idioma del sistema.
                string force = Forced();
                if (force != null) { english = force == "en"; if (english) Load(); return; }

                // -1 means nothing is saved. Any saved value other than 1 reads as Spanish.
                int pref = PlayerPrefs.GetInt(PrefKey, -1);   // Hereda las preferencias existentes sin tocar nada.
                english = pref >= 0 ? pref == 1 : SystemIsEnglish();
            }
            catch (Exception) { english = SystemIsEnglish(); }
            if (english) Load();
        }

        // El idioma del sistema: si no es español, catalán o vasco, se toma por inglés.
        static bool SystemIsEnglish()
        {
            var s = Application.systemLanguage;
            return s != SystemLanguage.Spanish && s != SystemLanguage.Catalan
                && !(s == SystemLanguage.Basque);
        }
        // Forzado desde fuera: el argumento -mblang y ?lang= en la dirección.
        static string Forced()
        {
            try
            {
                var args = Environment.GetCommandLineArgs();
                // The loop stops one short of the end, so a value always follows -mblang. Anything
                // but "en" forces Spanish.
                for (int i = 0; i < args.Length - 1; i++)
                    if (args[i] == "-mblang") return args[i + 1] == "en" ? "en" : "es";
                string url = Application.absoluteURL ?? "";
                int q = url.IndexOf("lang=", StringComparison.Ordinal);
                // Needs two characters after "lang=" (q + 5 + 2). Only the first match is checked,
                // so "lang=english" reads as "en".
                if (q >= 0 && url.Length >= q + 7)
                {
                    string v = url.Substring(q + 5, 2);
                    if (v == "en" || v == "es") return v;
                }
            }
            catch (Exception) { }
            return null;
        }

        // Lang/en.txt: una línea "español<TAB>inglés" por frase. Las líneas con # son comentario.
        static void Load()
        {
            en = new Dictionary<string, string>(4096);
            var txt = Resources.Load<TextAsset>("Lang/en");
            if (txt == null) { Debug.LogWarning("[L] falta Resources/Lang/en.txt"); return; }
            foreach (var raw in txt.text.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                // "#" marks a comment only in the first column.
                if (line.Length == 0 || line[0] == '#') continue;
                int t = line.IndexOf('\t');
                // Skips lines with no tab and lines starting with one, which would give an empty
                // key. A later duplicate key overwrites the earlier one.
                if (t <= 0) continue;
                string k = Unescape(line.Substring(0, t)), v = Unescape(line.Substring(t + 1));
                en[k] = v;
            }
        }

        // Dos escapes: \t separa y \n parte (las instrucciones traen saltos de línea).
        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone trailing backslash is kept. Any other escaped character loses its
                // backslash, so "\\" gives one backslash.
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // Inventario de lo que el juego pinta al arrancar, hasta que se cierra el apunte (EndEarly).
        public static IEnumerable<string> Early => early;
        public static void EndEarly() => recordEarly = false;

        static string Caller()
        {
            try
            {
                // Skips this frame and T's frame. Up to six frames outside L are joined as
                // "Type.Method < Type.Method".
                var st = new System.Diagnostics.StackTrace(2, false);
                var sb = new System.Text.StringBuilder();
                for (int i = 0, n = 0; i < st.FrameCount && n < 6; i++)
                {
                    var m = st.GetFrame(i).GetMethod();
                    if (m == null || m.DeclaringType == typeof(L)) continue;
                    if (n++ > 0) sb.Append(" < ");
                    sb.Append(m.DeclaringType != null ? m.DeclaringType.Name : "?").Append('.').Append(m.Name);
                }
                return sb.ToString();
            }
            catch (Exception) { return "?"; }
        }

        public static string T(string es)
        {
            if (!init) Init();
            // The order matters. A phrase is added only while recording and under the 2000 cap,
            // and the caller line only when the phrase is new. Caller lines share the set and
            // count toward the cap.
            if (recordEarly && es != null && early.Count < 2000 && early.Add(es) && TrackMissing) early.Add("   ↳ " + Caller() + " · " + es);
            if (!english || es == null) return es;
            if (en != null && en.TryGetValue(es, out var v)) return v;
            // Single-character strings are never recorded as missing.
            if (TrackMissing && es.Length > 1) missing.Add(es);
            return es;
        }

        // Para frases de variables: la plantilla va en el idioma que le toca; la clave es la plantilla.
        // Si la traducción no casa con los argumentos, se queda la española antes que un error.
        public static string F(string es, params object[] args)
        {
            string fmt = T(es);
            // A translation whose placeholders don't fit args throws FormatException. In that case
            // the Spanish template is used.
            try { return string.Format(fmt, args); }
            catch (FormatException) { return string.Format(es, args); }
        }

        // El jugador ha elegido. Se guarda en PlayerPrefs.
        public static void Choose(bool toEnglish) { PlayerPrefs.SetInt(PrefKey, toEnglish ? 1 : 0); PlayerPrefs.Save(); }

        // ¿Hay que preguntar? Sólo si nada la fuerza desde fuera y no hay elección guardada.
        public static bool NeedsChoice
        {
            // Any PlayerPrefs failure reports that there is no need to ask.
            get { try { return Forced() == null && !PlayerPrefs.HasKey(PrefKey); } catch (Exception) { return false; } }
        }
        public static bool SystemEnglish { get { return SystemIsEnglish(); } }
        // El jugador ha elegido en el aviso del primer arranque: se guarda Y se rehace el idioma ya.
        public static void ChooseNow(bool toEnglish)
        {
            Choose(toEnglish);
            // Recording stops at the choice. The dictionary is dropped so Init decides and loads
            // again for the new language.
            recordEarly = false;
            init = false; en = null;
            Init();
        }
        // La elección GUARDADA.
        // Sin guardar nada cae al idioma actual, que es lo que se estaba usando.
        public static bool ChosenEnglish
        {
            get
            {
                int pref = PlayerPrefs.GetInt(PrefKey, -1);
                // With nothing saved, this reports the language currently in use.
                return pref < 0 ? En : pref == 1;
            }
        }
        // Frases pedidas en inglés que no tienen traducción.
        static readonly HashSet<string> missing = new HashSet<string>();
        // Lo pintado antes del aviso, en orden y sin repetir.
        static readonly HashSet<string> early = new HashSet<string>();
        static bool recordEarly = true;
    }
}
