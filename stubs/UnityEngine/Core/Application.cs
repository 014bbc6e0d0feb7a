// Stand-in for Unity's runtime (headless): Application (platform facts, paths, version, log event,
// OpenURL, Quit), Debug, LogType, RuntimePlatform and SystemLanguage.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public enum RuntimePlatform
    {
        LinuxPlayer = 13,
        WebGLPlayer = 17
    }

    public enum SystemLanguage
    {
        Basque = 2,
        Catalan = 5,
        English = 10,
        Spanish = 34
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        // The ProjectSettings folder beside the program.
        internal static string Internal_SettingsRoot = Path.Combine(AppContext.BaseDirectory, "ProjectSettings");

        static bool s_RunInBackground;
        static string s_Version;

        public static bool isEditor
        {
            get { return false; }
        }

        /// <summary>
        /// Always false, even when the program runs headless; Unity reports true for a player
        /// started with -batchmode.
        /// </summary>
        public static bool isBatchMode
        {
            get { return false; }
        }

        public static bool isMobilePlatform
        {
            get { return false; }
        }

        public static bool isPlaying
        {
            get { return true; }
        }

        /// <summary>
        /// Always true here, while Unity reports whether the player window has focus.
        /// </summary>
        public static bool isFocused
        {
            get { return true; }
        }

        public static bool runInBackground
        {
            get { return s_RunInBackground; }
            set { s_RunInBackground = value; }
        }

        public static RuntimePlatform platform
        {
            get { return RuntimePlatform.LinuxPlayer; }
        }

        public static SystemLanguage systemLanguage
        {
            get
            {
                // The language comes from the prefix of the LANG variable, unlike Unity, which
                // asks the operating system. An unset or unmatched value gives English.
                string lang = Environment.GetEnvironmentVariable("LANG") ?? "";
                lang = lang.ToLowerInvariant();
                if (lang.StartsWith("es")) return SystemLanguage.Spanish;
                if (lang.StartsWith("ca")) return SystemLanguage.Catalan;
                if (lang.StartsWith("eu")) return SystemLanguage.Basque;
                return SystemLanguage.English;
            }
        }

        // bundleVersion from ProjectSettings/ProjectSettings.asset.
        public static string version
        {
            get
            {
                if (s_Version == null)
                {
                    s_Version = "";
                    string path = Path.Combine(Internal_SettingsRoot, "ProjectSettings.asset");
                    if (File.Exists(path))
                    {
                        foreach (string line in File.ReadAllLines(path))
                        {
                            string t = line.Trim();
                            if (t.StartsWith("bundleVersion:"))
                            {
                                s_Version = t.Substring("bundleVersion:".Length).Trim();
                                break;
                            }
                        }
                    }
                }
                return s_Version;
            }
        }

        public static string dataPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "MecaBestias_Data"); }
        }

        // The folder named by MB_DATA, else ~/.local/share/MecaBestias; created when missing.
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("MB_DATA");
                if (string.IsNullOrEmpty(path))
                {
                    string home = Environment.GetEnvironmentVariable("HOME");
                    if (string.IsNullOrEmpty(home)) home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    path = Path.Combine(home, ".local", "share", "MecaBestias");
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string absoluteURL
        {
            get { return ""; }
        }

        /// <summary>
        /// Only prints the URL, where Unity opens it with the system's handler.
        /// </summary>
        public static void OpenURL(string url)
        {
            Engine.Print("open: " + url);
        }

        public static void Quit()
        {
            Engine.QuitRequested = true;
        }

        internal static void Internal_Log(string condition, string stackTrace, LogType type)
        {
            LogCallback handlers = logMessageReceived;
            if (handlers == null) return;
            foreach (LogCallback h in handlers.GetInvocationList())
            {
                try { h(condition, stackTrace, type); }
                catch (Exception) { }
            }
        }

        internal static void Internal_Reset()
        {
            s_Version = null;
            s_RunInBackground = false;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Write("[Log] ", message, LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Write("[Warning] ", message, LogType.Warning);
        }

        static void Write(string prefix, object message, LogType type)
        {
            string text = message == null ? "Null" : message.ToString();
            Engine.Print(prefix + text);
            Application.Internal_Log(text, "", type);
        }
    }
}
