using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Una sola ventana de la partida por usuario.
    ///
    /// El candado con nombre (Mutex) manda, y es a prueba de carreras: solo uno de los que
    /// lleguen a la vez lo consigue, así que no puede haber dos.
    /// El primero anota su PID en un archivo; los siguientes lo leen, traen delante su
    /// ventana y se cierran.
    /// </summary>
    public static class SingleInstance
    {
        // Se guarda en un campo para que el candado viva lo que dura el proceso.
        static Mutex mutex;
        /// <summary>
        /// Set by Check and read by Ensure at BeforeSceneLoad.
        /// </summary>
        static bool closing;

        // ---------------- user32 ----------------

        delegate bool EnumProc(IntPtr h, IntPtr l);

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);

        static readonly StringBuilder cls = new StringBuilder(64);
        /// <summary>
        /// Holding the delegate in a static field stops it being collected while native code calls
        /// it.
        /// </summary>
        static readonly EnumProc onWindow = OnWindow;

        // ---------------- utilidades ----------------

        /// <summary>Valor de un parámetro (-mbunica archivo); "" si va sin valor, null si no va.</summary>
        static string Arg(string name)
        {
            string[] a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length; i++)
                if (a[i] == name) return i + 1 < a.Length ? a[i + 1] : "";
            return null;
        }

        /// <summary>
        /// Archivo de registro de una prueba automática (-mbunica archivo); null si no se pidió.
        /// En modo prueba no se trae delante la otra ventana.
        /// </summary>
        public static string TestLog => Arg("-mbunica");
        public static bool TestMode => !Application.isEditor && TestLog != null;

        /// <summary>
        /// Anota en el registro de la prueba (si hay uno en curso).
        /// En campo se ignora.
        /// </summary>
        static void Note(string s)
        {
            string l = TestLog;
            if (string.IsNullOrEmpty(l)) return;
            // Write errors are swallowed so logging never blocks startup.
            try { System.IO.File.AppendAllText(l, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + Environment.NewLine); }
            catch { }
        }

        /// <summary>
        /// Hash FNV-1a: string.GetHashCode no es estable entre ejecuciones y el candado
        /// tiene que llamarse siempre igual.
        /// </summary>
        static uint Fnv(string s)
        {
            // These are the standard 32-bit FNV-1a offset basis and prime. Hashing is per UTF-16
            // char, and multiplication wraps modulo 2^32.
            uint h = 2166136261u;
            foreach (char c in s)
            {
                h ^= c;
                h *= 16777619u;
            }
            return h;
        }

        // ---------------- comprobación ----------------

        // Se comprueba antes de la pantalla de presentación; si hay que cerrar, Ensure lo
        // remata antes de cargar la escena.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        static void Check()
        {
            // PartidaNuevaTest y VideoTour abren y cierran ellas solas las ventanas que hacen falta;
            // contarlas como otra ventana habría disparado el cierre de la prueba.
            if (PartidaNuevaTest.Requested || VideoTour.Requested) return;
            // -mbvarias mira sus propias ventanas; si no, tomaría por duplicadas a sus ventanas
            // hermanas y se cancelaría sola.
            if (Arg("-mbvarias") != null) return;

            if (TestMode)
            {
                GameManager.NoSave = true;
                Application.runInBackground = true;
            }

            // The key is lowercased before hashing, so paths differing only in case share one
            // mutex.
            string key = Application.persistentDataPath;          // distinta por equipo y cuenta de usuario
            string pidFile = System.IO.Path.Combine(key, "instancia.pid");
            int yo = System.Diagnostics.Process.GetCurrentProcess().Id;

            // A new start in the same process (the tests) already holds the lock: it is no other window.
            if (mutex != null) return;

            bool primera;
            // The Local\ prefix scopes the mutex to the current logon session.
            try { mutex = new Mutex(true, @"Local\MecaBestias_" + Fnv(key.ToLowerInvariant()).ToString("x8"), out primera); }
            catch (Exception e)
            {
                // If the mutex cannot be created, this instance keeps running without the check.
                Note("candado: no se pudo crear (" + e.GetType().Name + "); sigue abierto");
                return;
            }

            if (primera)
            {
                // If the PID file cannot be written, later instances find no window to raise but
                // still close.
                try { System.IO.Directory.CreateDirectory(key); System.IO.File.WriteAllText(pidFile, yo.ToString()); }
                catch { }
                Note("PRIMERA pid " + yo);
                return;
            }

            int anterior = 0;
            // A missing or unreadable file leaves anterior at 0, and no window search is made.
            try { int.TryParse(System.IO.File.ReadAllText(pidFile).Trim(), out anterior); } catch { }
            IntPtr w = anterior > 0 ? WindowOf((uint)anterior) : IntPtr.Zero;
            Note("YA ABIERTA pid " + anterior + " · ventana " + (w != IntPtr.Zero ? "encontrada" : "no encontrada") + " · se cierra esta (pid " + yo + ")");

            // In test mode the existing window is never brought forward.
            if (w != IntPtr.Zero && !TestMode)
            {
                if (IsIconic(w)) ShowWindow(w, 9);            // SW_RESTORE
                SetForegroundWindow(w);
            }
            // Quit may not finish before the scene loads, so Ensure kills the process at
            // BeforeSceneLoad.
            closing = true;
            Application.Quit();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Ensure()
        {
            if (!closing) return;
            Note("cerrando (antes de cargar la escena)");
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        [AOT.MonoPInvokeCallback(typeof(EnumProc))]
        static bool OnWindow(IntPtr h, IntPtr l)
        {
            GetWindowThreadProcessId(h, out uint pid);
            // Windows of other processes are skipped, and enumeration continues.
            if (pid != wantPid) return true;

            cls.Length = 0;
            GetClassName(h, cls, cls.Capacity);
            bool principal = cls.ToString() == "UnityWndClass";

            // The main Unity window wins. Otherwise the first visible window of the process is
            // kept. Returning false stops enumeration once the main window is found.
            if (principal || (found == IntPtr.Zero && IsWindowVisible(h))) found = h;
            return !principal;
        }

        static uint wantPid;
        static IntPtr found;
        static IntPtr WindowOf(uint pid)
        {
            // The callback is static and cannot capture state, so it gets its input and output
            // through these fields.
            wantPid = pid;
            found = IntPtr.Zero;
            // Sin user32 (fuera de Windows) no hay ventanas que recorrer: no se encuentra ninguna.
            try { EnumWindows(onWindow, IntPtr.Zero); }
            catch (DllNotFoundException) { }
            return found;
        }
    }
}
