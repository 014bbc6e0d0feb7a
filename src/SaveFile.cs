using System;
using System.IO;
using System.Threading;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Guardado del perfil en modo seguro: nunca deja el archivo principal a medias y
    /// nunca se queda sin nada cuando el principal está dañado.
    ///
    ///  - Escritura segura: se graba primero un temporal con vaciado a disco (Flush(true)),
    ///    se copia la partida anterior (que ya sabemos que carga bien) a un respaldo y recién
    ///    entonces se reemplaza. Si la energía se corta a mitad de guardado, la partida
    ///    anterior queda intacta en el respaldo.
    ///  - Lectura con red de seguridad: si el archivo principal no carga, prueba con el
    ///    respaldo; si ambos fallan, no da por perdida la partida — aparta los archivos
    ///    dañados (renombrados, nunca se borran) para que no estorben.
    ///  - Archivo bloqueado: reintenta un momento antes de rendirse.
    /// </summary>
    public static class SaveFile
    {
        public const string TmpSuffix = ".tmp";
        public const string BakSuffix = ".bak";

        public enum Result { Ok, NoHay, RecuperadaDelRespaldo, Danada, Bloqueada }

        /// <summary>Ruta a la que se apartaron los archivos dañados en la última lectura (o null).</summary>
        public static string LastAsidePath { get; private set; }

        // ---------------- Escritura ----------------

        /// <summary>Última verificación confirmada: la ruta leída y cargada de verdad en
        /// esta sesión (o escrita por nosotros) con este largo exacto. Sirve para
        /// saber que el archivo principal es bueno sin releer todo cada vez que se guarda
        /// el juego.</summary>
        static string okPath;
        /// <summary>
        /// -1 means nothing is confirmed. Any length check against it fails.
        /// </summary>
        static long okLength = -1;

        // Al recargar el juego entero no debería arrastrar la verificación
        // guardada de una partida cargada antes.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            okPath = null; okLength = -1;
            LastAsidePath = null;
        }

        /// <summary>true si el texto es un perfil que se puede usar.</summary>
        public static bool IsValid(string json)
        {
            // Texts under three characters, such as "{}", are rejected without parsing.
            if (string.IsNullOrEmpty(json) || json.Length < 3) return false;
            try
            {
                var p = JsonUtility.FromJson<PlayerProfile>(json);
                // This is the validity rule that both Read and Write depend on: a profile without
                // a beasts list is unusable.
                return p != null && p.beasts != null;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Guarda el perfil sin dejar nunca el archivo a medias. true si quedó guardado bien.</summary>
        public static bool Write(string path, string json)
        {
            if (string.IsNullOrEmpty(path) || json == null) return false;
            string tmp = path + TmpSuffix, bak = path + BakSuffix;
            try
            {
                // UTF-8 without a byte order mark.
                byte[] data = new System.Text.UTF8Encoding(false).GetBytes(json);
                // FileMode.Create truncates any temp file left by an interrupted save.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(data, 0, data.Length);
                    fs.Flush(true);   // vacía al disco físico antes de tocar el archivo principal
                }
                if (!File.Exists(path))
                {
                    // First save: there is no main file to protect, so the temp file is just
                    // renamed.
                    File.Move(tmp, path);
                }
                else if (CurrentIsGood(path))
                {
                    // El principal sabemos que está sano (acabamos de leerlo bien, o ya lo
                    // habíamos confirmado antes y no cambió): se mueve como respaldo al
                    // reemplazar.
                    ReplaceKeepingBackup(tmp, path, bak);
                }
                else
                {
                    // El principal no se puede leer: NO se copia al respaldo — eso estaría
                    // guardando la basura. El respaldo anterior, que sí cargaba, se queda
                    // para recuperar si el reemplazo también falla.
                    ReplaceWithoutBackup(tmp, path);
                }
                // Stores the written length so the next save can trust the main file without
                // rereading it. For example, 5,120 bytes written means a later length of 5,120 is
                // accepted.
                okPath = path; okLength = data.Length;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("No se pudo guardar: " + e.Message);
                return false;
            }
        }

        // ---------------- Lectura ----------------

        /// <summary>
        /// Carga la partida con fallback: principal → respaldo. No borra nada: si todo
        /// falla, aparta los archivos a un nombre con la fecha, para que no estorben y la
        /// partida no se pierda.
        /// </summary>
        public static Result Read(string path, out string json)
        {
            json = null;
            LastAsidePath = null;
            if (string.IsNullOrEmpty(path)) return Result.NoHay;
            string bak = path + BakSuffix;
            // Exists swallows errors and returns false, so an unreachable file counts as absent.
            bool hasMain = Exists(path), hasBak = Exists(bak);
            if (!hasMain && !hasBak) return Result.NoHay;

            // 1) El archivo principal.
            string text;
            if (hasMain)
            {
                // A locked file returns Bloqueada right away, so a busy but healthy file is never
                // treated as damaged and set aside.
                if (!TryReadText(path, out text)) return Result.Bloqueada;
                if (IsValid(text)) { json = text; Remember(path); return Result.Ok; }
            }
            // 2) El respaldo.
            if (hasBak)
            {
                if (!TryReadText(bak, out text)) return Result.Bloqueada;
                // Not remembered. The next Write has to read and validate the main file again
                // before it overwrites the backup.
                if (IsValid(text)) { json = text; return Result.RecuperadaDelRespaldo; }
            }
            // 3) Todo falló: se aparta, nunca se borra.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The main file's aside path takes priority for LastAsidePath. The backup's path is
            // only used if the main one was not moved.
            if (hasMain) LastAsidePath = SetAside(path, AsideName(path, stamp, ""));
            if (hasBak)
            {
                string asidedBak = SetAside(bak, AsideName(path, stamp, BakSuffix));
                if (LastAsidePath == null) LastAsidePath = asidedBak;
            }
            return Result.Danada;
        }

        static bool Exists(string path)
        {
            try { return File.Exists(path); }
            catch (Exception) { return false; }
        }

        // ---------------- Varios ----------------

        static string AsideName(string path, string stamp, string extra)
        {
            string dir = Path.GetDirectoryName(path);
            // Example: "perfil.json" becomes "perfil.danada-<stamp>.json", and its backup becomes
            // "perfil.danada-<stamp>.bak.json".
            string name = Path.GetFileNameWithoutExtension(path) + ".danada-" + stamp + extra + Path.GetExtension(path);
            return string.IsNullOrEmpty(dir) ? name : Path.Combine(dir, name);
        }

        /// <summary>Mueve un archivo a un nombre libre (sin pisar otro apartado del mismo segundo).</summary>
        static string SetAside(string from, string to)
        {
            try
            {
                // Appends six hex characters from a new GUID when a file set aside in the same
                // second already holds the name.
                if (File.Exists(to)) to = to + "." + Guid.NewGuid().ToString("N").Substring(0, 6);
                File.Move(from, to);
                // The moved file no longer sits at okPath, so its confirmed length must not vouch
                // for whatever is written there next.
                if (okPath == from) { okPath = null; okLength = -1; }   // apartado: esa verificación ya no aplica
                return to;
            }
            catch (Exception e)
            {
                Debug.LogWarning("No se pudo apartar la partida dañada: " + e.Message);
                return null;
            }
        }

        /// <summary>Lee un archivo reintentando si está bloqueado justo en ese momento.</summary>
        static bool TryReadText(string path, out string text)
        {
            text = null;
            // Up to 3 attempts, with a 150 ms pause between them but not after the last. That
            // blocks the calling thread for at most about 300 ms.
            for (int i = 0; i < 3; i++)
            {
                try { text = File.ReadAllText(path); return true; }
                catch (FileNotFoundException) { return true; }          // ya no existe: no es un bloqueo
                catch (DirectoryNotFoundException) { return true; }
                catch (IOException e) { Debug.LogWarning("Partida ocupada (intento " + (i + 1) + "): " + e.Message); }
                catch (UnauthorizedAccessException e) { Debug.LogWarning("Partida sin permiso de lectura (intento " + (i + 1) + "): " + e.Message); }
                catch (Exception e) { Debug.LogWarning("No se pudo leer la partida: " + e.Message); return false; }
                if (i < 2) Thread.Sleep(150);   // el antivirus o la nube traba el archivo un instante
            }
            return false;
        }

        static void Remember(string path)
        {
            try { okLength = new FileInfo(path).Length; okPath = path; }
            catch (Exception) { okPath = null; okLength = -1; }
        }

        static bool CurrentIsGood(string path)
        {
            try
            {
                // Fast path: same path and same length as the last confirmation. Anything else
                // rereads and validates the whole file.
                if (okPath == path && okLength >= 0 && new FileInfo(path).Length == okLength) return true;
                return IsValid(File.ReadAllText(path));
            }
            catch (Exception) { return false; }
        }

        static void ReplaceKeepingBackup(string tmp, string path, string bak)
        {
            try
            {
                // Moves the old main file to the backup and puts the temp file in its place.
                File.Replace(tmp, path, bak);
            }
            catch (Exception e)
            {
                // With the temp file gone there is nothing to fall back on. The error propagates
                // and Write returns false.
                if (!File.Exists(tmp)) throw;
                // Si el reemplazo directo no está disponible en este sistema de archivos,
                // el reemplazo en dos pasos logra el mismo efecto.
                Debug.LogWarning("Reemplazo directo no disponible (" + e.Message + "): se guarda en dos pasos.");
                // The copy to the backup happens before the delete. Between the delete and the
                // move there is no main file, and Read would then fall back to the backup.
                if (File.Exists(path)) { File.Copy(path, bak, true); File.Delete(path); }
                File.Move(tmp, path);
            }
        }

        static void ReplaceWithoutBackup(string tmp, string path)
        {
            // A null backup path leaves the existing, still-loadable backup untouched.
            try { File.Replace(tmp, path, null); }
            catch (Exception)
            {
                if (!File.Exists(tmp)) throw;
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
        }
    }
}
