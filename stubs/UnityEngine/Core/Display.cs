// Stand-in for Unity's runtime (headless): Screen, Resolution, FullScreenMode, Cursor,
// CursorLockMode, SystemInfo and QualitySettings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public struct Resolution
    {
        int m_Width;
        int m_Height;

        public int width
        {
            get { return m_Width; }
            set { m_Width = value; }
        }

        public int height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }
    }

    public static class Screen
    {
        // The display: 1920x1080.
        const int DisplayWidth = 1920;
        const int DisplayHeight = 1080;

        static int s_Width = DisplayWidth;
        static int s_Height = DisplayHeight;
        static FullScreenMode s_Mode = FullScreenMode.FullScreenWindow;

        public static int width
        {
            get { return s_Width; }
        }

        public static int height
        {
            get { return s_Height; }
        }

        public static Resolution currentResolution
        {
            // Always 1920x1080, unlike Unity, which reports the monitor's current mode.
            get
            {
                var r = new Resolution();
                r.width = DisplayWidth;
                r.height = DisplayHeight;
                return r;
            }
        }

        public static FullScreenMode fullScreenMode
        {
            get { return s_Mode; }
            set { s_Mode = value; }
        }

        /// <summary>
        /// Only stores the values, so width and height change within the same frame. Unity resizes
        /// the window and applies the switch when the frame ends; this stub never does either.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            s_Width = width;
            s_Height = height;
            s_Mode = fullscreenMode;
        }

        internal static void Internal_Reset()
        {
            s_Width = DisplayWidth;
            s_Height = DisplayHeight;
            s_Mode = FullScreenMode.FullScreenWindow;
        }
    }

    public static class Cursor
    {
        static CursorLockMode s_LockState = CursorLockMode.None;
        static bool s_Visible = true;

        /// <summary>
        /// Only stored here; unlike Unity, the cursor is never locked, confined or hidden.
        /// </summary>
        public static CursorLockMode lockState
        {
            get { return s_LockState; }
            set { s_LockState = value; }
        }

        public static bool visible
        {
            get { return s_Visible; }
            set { s_Visible = value; }
        }

        internal static void Internal_Reset()
        {
            s_LockState = CursorLockMode.None;
            s_Visible = true;
        }
    }

    public static class SystemInfo
    {
        static string s_DeviceId;

        public const string unsupportedIdentifier = "n/a";

        // Stable for the machine: a hash of /etc/machine-id, else of the host name.
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_DeviceId == null)
                {
                    string source = null;
                    try
                    {
                        if (File.Exists("/etc/machine-id")) source = File.ReadAllText("/etc/machine-id").Trim();
                    }
                    catch (Exception)
                    {
                    }
                    if (string.IsNullOrEmpty(source)) source = Environment.MachineName;
                    byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(source));
                    s_DeviceId = Convert.ToHexString(hash).ToLowerInvariant();
                }
                return s_DeviceId;
            }
        }

        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType
        {
            // Always Null, where Unity reports the graphics API in use.
            get { return UnityEngine.Rendering.GraphicsDeviceType.Null; }
        }
    }

    public static class QualitySettings
    {
        static string[] s_Names;
        static int s_Default;
        static int s_Level = -1;

        // The name: entries of ProjectSettings/QualitySettings.asset, and m_CurrentQuality as the
        // starting level; Unity's default levels when the file is missing.
        static void Load()
        {
            if (s_Names != null) return;
            var names = new List<string>();
            int current = -1;
            string path = Path.Combine(Application.Internal_SettingsRoot, "QualitySettings.asset");
            if (File.Exists(path))
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    string t = raw.Trim();
                    if (t.StartsWith("- ")) t = t.Substring(2).TrimStart();
                    if (t.StartsWith("name:")) names.Add(t.Substring("name:".Length).Trim());
                    else if (t.StartsWith("m_CurrentQuality:"))
                    {
                        int v;
                        if (int.TryParse(t.Substring("m_CurrentQuality:".Length).Trim(), out v)) current = v;
                    }
                }
            }
            if (names.Count == 0)
            {
                names.AddRange(new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" });
                if (current < 0) current = 5;
            }
            s_Names = names.ToArray();
            s_Default = current >= 0 && current < s_Names.Length ? current : s_Names.Length - 1;
        }

        public static string[] names
        {
            get
            {
                Load();
                return (string[])s_Names.Clone();
            }
        }

        public static int GetQualityLevel()
        {
            Load();
            return s_Level >= 0 ? s_Level : s_Default;
        }

        /// <summary>
        /// applyExpensiveChanges is ignored and only the index is stored. Unity also applies the
        /// settings of that level.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            Load();
            if (index >= 0 && index < s_Names.Length) s_Level = index;
        }

        internal static void Internal_Reset()
        {
            s_Names = null;
            s_Level = -1;
        }
    }
}
