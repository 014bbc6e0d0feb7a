using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// Estadísticas de economía y tiempo jugado.
    [System.Serializable]
    public class EconomyStats
    {
        public float playSeconds; // tiempo de juego contado (pausa y diálogos excluidos)
        public long scrapEarned, creditsEarned, fragsEarned; // lo ganado (no lo gastado)
        // ritmo reciente: acumulador del minuto en curso + ventana de los últimos 30 minutos cerrados
        public float curScrap, curCredits, curSeconds;
        public const int Window = 30;
        public List<float> minScrap = new List<float>();
        public List<float> minCredits = new List<float>();
        public float WindowMinutes { get { return minScrap.Count + curSeconds / 60f; } }
        /// <summary>
        /// Returns -1 until 1.5 minutes are measured. The rate spans closed minutes plus the
        /// partial one, so 610 scrap over 30.5 minutes gives 20 per minute.
        /// </summary>
        public float ScrapPerMin { get { return WindowMinutes < 1.5f ? -1 : (Sum(minScrap) + curScrap) / WindowMinutes; } }
        public float CreditsPerMin { get { return WindowMinutes < 1.5f ? -1 : (Sum(minCredits) + curCredits) / WindowMinutes; } }
        static float Sum(List<float> l) { float s = 0; foreach (float v in l) s += v; return s; }

        /// Minutos estimados hasta juntar un coste dado a este ritmo (-1 si no hay ritmo medido).
        public float MinutesFor(int scrap, int credits)
        {
            float sr = ScrapPerMin, cr = CreditsPerMin;
            if (sr <= 0 || cr <= 0) return -1;
            // Both resources accrue together, so the slower one sets the time. If either rate is
            // missing the result is -1, even when that part of the cost is 0.
            return Mathf.Max(scrap / sr, credits / cr);
        }
        public static string TimeText(float minutes)
        {
            if (minutes < 0) return "?";
            if (minutes < 1) return L.T("<1 min");
            if (minutes < 90) return Mathf.RoundToInt(minutes) + " min";
            // From 90 minutes on, shows hours with one decimal: 95 min shows "1.6 h".
            return (minutes / 60f).ToString("0.#") + " h";
        }
    }

    /// Cuenta el tiempo jugado y detecta lo ganado comparando la chatarra/créditos/fragmentos del perfil
    /// entre fotogramas (así cubre todas las fuentes: kills, jefes, páginas, cofres, ofertas...; lo que se
    /// gasta luego no resta porque va a otro contador). Un único sitio frente a tocar cada fuente.
    public class EconomyTracker : MonoBehaviour
    {
        PlayerProfile lastProfile;
        int lastScrap, lastCredits, lastFrags;
        void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.Profile == null || gm.InTitle) { lastProfile = null; return; }
            PlayerProfile p = gm.Profile;
            if (p.economy == null) p.economy = new EconomyStats();
            EconomyStats s = p.economy;
            // The first frame after a profile change only takes a baseline, so a loaded balance is
            // not counted as earned.
            if (lastProfile != p) { lastProfile = p; lastScrap = p.scrap; lastCredits = p.credits; lastFrags = p.fragments; return; }
            int dS = p.scrap - lastScrap, dC = p.credits - lastCredits, dF = p.fragments - lastFrags;
            // Works on the net change per frame, so a frame that spends more than it earns counts
            // nothing. Earnings still count while play time is paused.
            if (dS > 0) { s.scrapEarned += dS; s.curScrap += dS; }
            if (dC > 0) { s.creditsEarned += dC; s.curCredits += dC; }
            if (dF > 0) s.fragsEarned += dF;
            lastScrap = p.scrap; lastCredits = p.credits; lastFrags = p.fragments;
            bool counting = !gm.HangarOpen && !gm.DialogOpen && !OptionsUI.IsOpen && Time.timeScale > 0f;
            if (!counting) return;
            float dt = Time.deltaTime; s.playSeconds += dt; s.curSeconds += dt;
            if (s.curSeconds >= 60f)
            {
                s.minScrap.Add(s.curScrap); s.minCredits.Add(s.curCredits);
                while (s.minScrap.Count > EconomyStats.Window) s.minScrap.RemoveAt(0);
                while (s.minCredits.Count > EconomyStats.Window) s.minCredits.RemoveAt(0);
                // Subtracting keeps the overshoot for the next minute. At most one minute closes
                // per frame.
                s.curScrap = s.curCredits = 0; s.curSeconds -= 60f;
            }
        }
    }
}
