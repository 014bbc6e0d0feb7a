/*
 * Converts a profile's JSON into a text code that can be pasted elsewhere, and back. Encode gzips
 * and base64s the JSON and adds a checksum, and Decode reverses each step and rejects codes that
 * fail the checksum, fail to parse or come from a newer profile version. Export puts a fresh code
 * on the clipboard. Import works in two calls: the first decodes the clipboard and keeps the JSON
 * pending for a limited time, and a second call within that time applies it. Message carries the
 * text to show the player after each step.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Transfiere la partida entre dispositivos con un CÓDIGO en vez de un archivo
    /// (en el móvil no se puede acceder a Application.persistentDataPath).
    /// Formato: "MBP1-" + base64(gzip(JSON)) + "-" + checksum de 8 dígitos hexadecimales.
    /// </summary>
    public static class SaveTransfer
    {
        const string Prefix = "MBP1-";
        public static string Message { get; private set; }
        /// <summary>
        /// Set once an import has been saved, since the new profile only takes effect after a
        /// restart.
        /// </summary>
        public static bool NeedsRestart { get; private set; }

        const float ConfirmSecs = 60f;
        static float confirmUntil;
        static string pendingJson;

        /// <summary>
        /// True only between a successful decode and the end of its confirmation window.
        /// </summary>
        public static bool Pending => pendingJson != null && Time.unscaledTime < confirmUntil;

        // Sin resetear, estos textos se mantienen al recargar el juego entero
        // (p. ej. al pasar de capítulo) y reaparecen en la pantalla de inicio: el
        // jugador cree que "se perdió la partida" al leer el mensaje del último intento.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Message = null;
            NeedsRestart = false;
            // A zero deadline makes Pending false straight away.
            confirmUntil = 0;
            pendingJson = null;
        }

        public static string Encode(string json)
        {
            byte[] raw = Encoding.UTF8.GetBytes(json);
            using (var ms = new MemoryStream())
            {
                // The inner using must close before ToArray so the gzip stream writes its final
                // bytes, and leaveOpen keeps ms usable afterwards.
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true)) gz.Write(raw, 0, raw.Length);
                string body = Convert.ToBase64String(ms.ToArray());
                // The checksum covers the base64 body only, not the prefix.
                return Prefix + body + "-" + Check(body);
            }
        }

        /// <summary>Lee el código; devuelve null y pone el motivo en error si no es válido.</summary>
        public static string Decode(string code, out string error)
        {
            error = null;
            // Spaces and line breaks are stripped, since extra whitespace in a pasted code would
            // otherwise change the checksum.
            code = (code ?? "").Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
            if (!code.StartsWith(Prefix)) { error = L.T("no es un código de partida de MecaBestias"); return null; }
            // The base64 alphabet has no '-', so the last '-' is the one before the checksum. For
            // "MBP1-1234ABCD" it is the prefix's own dash, at index 4, which is below
            // Prefix.Length and is rejected.
            int cut = code.LastIndexOf('-');
            if (cut <= Prefix.Length) { error = L.T("el código está incompleto"); return null; }
            string body = code.Substring(Prefix.Length, cut - Prefix.Length);
            string sum = code.Substring(cut + 1);
            // The comparison is exact, and Check produces uppercase hex, so a checksum in
            // lowercase letters is refused.
            if (Check(body) != sum) { error = L.T("el código se copió incompleto o con cambios"); return null; }
            try
            {
                byte[] gz = Convert.FromBase64String(body);
                using (var ms = new MemoryStream(gz))
                using (var g = new GZipStream(ms, CompressionMode.Decompress))
                using (var outMs = new MemoryStream())
                {
                    g.CopyTo(outMs);
                    string json = Encoding.UTF8.GetString(outMs.ToArray());
                    var p = JsonUtility.FromJson<PlayerProfile>(json);
                    if (p == null || p.beasts == null) { error = L.T("el código no trae una partida válida"); return null; }
                    // Profiles with a version above 2 are rejected.
                    if (p.version > 2) { error = L.T("el código es de una versión más nueva del juego; actualiza el juego para usarlo"); return null; }
                    return json;
                }
            }
            catch (Exception e) { error = L.T("no se pudo leer (") + e.GetType().Name + ")"; return null; }
        }

        /// <summary>Checksum sencillo (FNV-1a de 32 bits en hexadecimal).</summary>
        static string Check(string s)
        {
            uint h = 2166136261;
            // Each character is XORed and then multiplied, relying on uint wraparound to keep 32
            // bits.
            foreach (char c in s) { h ^= c; h *= 16777619; }
            // Always 8 uppercase hex digits, with leading zeros kept.
            return h.ToString("X8");
        }

        public static void Export(GameManager gm)
        {
            string code = Encode(gm.ExportJson());
            GUIUtility.systemCopyBuffer = code;
            var p = gm.Profile;
            // Size is shown in kilobytes of code text. For example, 5120 characters shows as "5.0
            // KB".
            Message = L.T("Código copiado (") + (code.Length / 1024f).ToString("F1") + L.T(" KB): ") + p.beasts.Count + L.T(" bestias, ") + p.credits + L.T(" créditos. ") +
                      L.T("Pégalo en la otra versión desde Opciones → «Pegar código de partida».");
        }

        public static void Import(GameManager gm)
        {
            // The game only allows replacing the profile from the title screen.
            if (!gm.InTitle) { Message = L.T("Para no perder lo que llevas, la partida se cambia desde la pantalla de título."); return; }

            // Segundo toque: aplicar lo ya decodificado.
            if (pendingJson != null && Time.unscaledTime < confirmUntil)
            {
                bool saved = gm.ImportJson(pendingJson);
                // Cleared whether or not the save worked, so a failed import needs the code read
                // again.
                pendingJson = null;
                if (!saved) { Message = L.T("No pude guardar la partida importada en el disco (¿archivo en uso o disco lleno?). Tu partida sigue como estaba; inténtalo de nuevo."); return; }
                NeedsRestart = true;
                Message = L.T("¡Partida importada! ") + L.T("Cierra y vuelve a abrir el juego para jugarla.");
                return;
            }

            string error;
            string json = Decode(GUIUtility.systemCopyBuffer, out error);
            // A bad paste also drops any earlier pending code, so it cannot be confirmed
            // afterwards.
            if (json == null) { Message = L.T("Código no válido: ") + error + "."; pendingJson = null; return; }
            // Parsed again only for the summary, and storyStep is shown counting from 1.
            var p = JsonUtility.FromJson<PlayerProfile>(json);
            pendingJson = json;
            confirmUntil = Time.unscaledTime + ConfirmSecs;
            Message = L.T("Código correcto: ") + p.beasts.Count + L.T(" bestias, ") + p.credits + L.T(" créditos, misión ") + (p.storyStep + 1) + L.T(" de la historia. ") +
                      L.T("Toca «Confirmar: reemplazar mi partida» para cambiarla (tienes 1 minuto).");
        }
    }
}
