/*
 * Holds the player's settings as static fields, stores them in PlayerPrefs under keys with the mb_
 * prefix, and pushes them to audio, quality and screen mode. Load reads every key once and then
 * calls Apply; Save writes every field back and flushes. The field initializers match the
 * fallbacks Load uses, so a first run gets the same values either way. The options panel edits the
 * fields directly and calls Apply every frame.
 */
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Ajustes persistentes del jugador (PlayerPrefs).</summary>
    public static class Settings
    {
        public static float Master = 1f;
        public static float SfxVolume = 0.8f;
        public static float MusicVolume = 0.6f;
        public static float Sensitivity = 1f;     // multiplicador del mouse
        public static float CamDistance = 1f;     // zoom del seguimiento
        public static float Fov = 68f;            // campo de visión pedido por el jugador
        public static bool InvertY = false;
        public static bool Fullscreen = true;
        public static bool ShowHelpOnStart = true;
        public static bool ShowFps = false;
        public static bool AutoQuality = true;    // baja el nivel gráfico sola si el juego va lento
        public static int Quality = -1;           // -1 = el del motor
        public static int TouchMode = 0;          // 0 automático · 1 siempre · 2 nunca
        /// <summary>
        /// The array is indexed by TouchMode, and the options panel passes each name through L.T
        /// when showing it.
        /// </summary>
        public static readonly string[] TouchModeNames = { "Automático", "Siempre", "Nunca" };
        public static int AimMode = 1;            // AimAssist.Mode: 0 libre · 1 automática · 2 manual

        /// <summary>
        /// Guards Load so PlayerPrefs are read only once. ResetStatics clears the flag, so the next
        /// Load reads them again.
        /// </summary>
        private static bool loaded;
        private static void ResetStatics() { loaded = false; }

        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            Master = PlayerPrefs.GetFloat("mb_master", 1f);
            SfxVolume = PlayerPrefs.GetFloat("mb_sfx", 0.8f);
            MusicVolume = PlayerPrefs.GetFloat("mb_music", 0.6f);
            Sensitivity = PlayerPrefs.GetFloat("mb_sens", 1f);
            CamDistance = PlayerPrefs.GetFloat("mb_camd", 1f);
            Fov = PlayerPrefs.GetFloat("mb_fov", 68f);
            InvertY = PlayerPrefs.GetInt("mb_invy", 0) == 1;
            Fullscreen = PlayerPrefs.GetInt("mb_full", 1) == 1;
            ShowHelpOnStart = PlayerPrefs.GetInt("mb_help", 1) == 1;
            Quality = PlayerPrefs.GetInt("mb_quality", -1);
            ShowFps = PlayerPrefs.GetInt("mb_fps", 0) == 1;
            AutoQuality = PlayerPrefs.GetInt("mb_autoq", 1) == 1;
            TouchMode = PlayerPrefs.GetInt("mb_touch", 0);
            // AimMode is clamped to 0–2 on load, so a stored 7 becomes 2. TouchMode is kept
            // exactly as stored.
            AimMode = Mathf.Clamp(PlayerPrefs.GetInt("mb_aim", 1), 0, 2);
            // Apply runs at the end of Load, so the stored volume, quality and window mode take
            // effect without opening the panel.
            Apply();
        }

        public static void Save()
        {
            PlayerPrefs.SetFloat("mb_master", Master);
            PlayerPrefs.SetFloat("mb_sfx", SfxVolume);
            PlayerPrefs.SetFloat("mb_music", MusicVolume);
            PlayerPrefs.SetFloat("mb_sens", Sensitivity);
            PlayerPrefs.SetFloat("mb_camd", CamDistance);
            PlayerPrefs.SetFloat("mb_fov", Fov);
            PlayerPrefs.SetInt("mb_invy", InvertY ? 1 : 0);
            PlayerPrefs.SetInt("mb_full", Fullscreen ? 1 : 0);
            PlayerPrefs.SetInt("mb_help", ShowHelpOnStart ? 1 : 0);
            PlayerPrefs.SetInt("mb_quality", Quality);
            PlayerPrefs.SetInt("mb_fps", ShowFps ? 1 : 0);
            PlayerPrefs.SetInt("mb_autoq", AutoQuality ? 1 : 0);
            PlayerPrefs.SetInt("mb_touch", TouchMode);
            PlayerPrefs.SetInt("mb_aim", AimMode);
            // PlayerPrefs.Save writes the values to storage now instead of waiting for a normal
            // quit.
            PlayerPrefs.Save();
        }

        public static void Apply()
        {
            // In batch mode the listener is always muted; otherwise Master is clamped to 0–1. The
            // two per-channel volumes are clamped the same way.
            AudioListener.volume = Application.isBatchMode ? 0f : Mathf.Clamp01(Master);
            Sfx.Volume = Mathf.Clamp01(SfxVolume);
            Music.Volume = Mathf.Clamp01(MusicVolume);
            // A Quality of -1, or an index past the engine's list, leaves the engine level alone.
            // The level is set only when it changes, with expensive changes applied.
            if (Quality >= 0 && Quality < QualitySettings.names.Length && QualitySettings.GetQualityLevel() != Quality)
                QualitySettings.SetQualityLevel(Quality, true);
            FullScreenMode want = Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            // Only a mode change resizes the window, so repeated Apply calls do not keep resetting
            // the resolution. Windowed mode uses 75% of the current resolution, for example
            // 1920×1080 → 1440×810.
            if (Screen.fullScreenMode != want)
            {
                if (Fullscreen)
                    Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, want);
                else
                    Screen.SetResolution(Mathf.RoundToInt(Screen.currentResolution.width * 0.75f),
                        Mathf.RoundToInt(Screen.currentResolution.height * 0.75f), want);
            }
        }
    }
}
