using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Recargas (cooldowns) guardadas en el Profile: `cdKey`/`cdUntil` lado a lado,
    /// con el instante de fin en ticks UTC de GameClock.</summary>
    public static class Cooldowns
    {
        /// <summary>Tests EditMode: forzar la ruta real también en batchmode (por defecto
        /// batchmode/NoSave ⇒ cero espera, para que jugarlas en serie no tarde horas).</summary>
        public static bool ForceRealInTests;

        /// <summary>Contador que sube con cada Resync.</summary>
        public static int Epoch { get; private set; }
        /// <summary>
        /// This only counts. It changes no profile data.
        /// </summary>
        public static void Resync() { Epoch++; }

        /// <summary>
        /// This runs at subsystem registration so the test flag does not carry into the next play
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { ForceRealInTests = false; }

        /// <summary>
        /// cdKey and cdUntil are parallel lists. On a length mismatch the longer list's tail is
        /// dropped, so entries left without a partner are lost.
        /// </summary>
        static void Ensure(PlayerProfile p)
        {
            if (p.cdKey == null) p.cdKey = new List<string>();
            if (p.cdUntil == null) p.cdUntil = new List<long>();
            while (p.cdKey.Count > p.cdUntil.Count) p.cdKey.RemoveAt(p.cdKey.Count - 1);
            while (p.cdUntil.Count > p.cdKey.Count) p.cdUntil.RemoveAt(p.cdUntil.Count - 1);
        }

        /// <summary>Fija una recarga. seconds<=0 ⇒ la quita.</summary>
        public static void Set(PlayerProfile p, string key, float seconds)
        {
            if (p == null || string.IsNullOrEmpty(key)) return;
            Ensure(p);
            int ix = p.cdKey.IndexOf(key);
            if (seconds <= 0f)
            {
                if (ix >= 0) { p.cdKey.RemoveAt(ix); p.cdUntil.RemoveAt(ix); }
                return;
            }
            // The math is done in double before converting to ticks. Example: 90 s gives
            // 900,000,000 ticks past now.
            long until = GameClock.UtcNow.Ticks + (long)(seconds * (double)System.TimeSpan.TicksPerSecond);
            // An existing key is overwritten, so Set never creates duplicate keys.
            if (ix >= 0) p.cdUntil[ix] = until;
            else { p.cdKey.Add(key); p.cdUntil.Add(until); }
        }

        /// <summary>Segundos restantes reales (0 si no hay/ya pasó) — para la UI.</summary>
        public static float Remaining(PlayerProfile p, string key)
        {
            if (p == null || p.cdKey == null || p.cdUntil == null || string.IsNullOrEmpty(key)) return 0f;
            // tests en serie / jugar sin guardar ⇒ cero espera real (las EditMode sí prueban la ruta real)
            if (!ForceRealInTests && (Application.isBatchMode || GameManager.NoSave)) return 0f;
            int ix = p.cdKey.IndexOf(key);
            // Remaining does not call Ensure, so the lists may differ in length. This check stops
            // a mismatch from throwing.
            if (ix < 0 || ix >= p.cdUntil.Count) return 0f;
            long left = p.cdUntil[ix] - GameClock.UtcNow.Ticks;
            return left > 0 ? (float)(left / (double)System.TimeSpan.TicksPerSecond) : 0f;
        }

        /// <summary>Segundos restantes SIN el corto de batchmode/NoSave (los tests EditMode
        /// comprueban que la ruta real guarda bien).</summary>
        public static float RemainingRaw(PlayerProfile p, string key)
        {
            if (p == null || p.cdKey == null || p.cdUntil == null || string.IsNullOrEmpty(key)) return 0f;
            int ix = p.cdKey.IndexOf(key);
            if (ix < 0 || ix >= p.cdUntil.Count) return 0f;
            long left = p.cdUntil[ix] - GameClock.UtcNow.Ticks;
            return left > 0 ? (float)(left / (double)System.TimeSpan.TicksPerSecond) : 0f;
        }

        /// <summary>Quita las caducadas.</summary>
        public static void Prune(PlayerProfile p)
        {
            if (p == null) return;
            Ensure(p);
            long now = GameClock.UtcNow.Ticks;
            // The loop walks backwards so RemoveAt doesn't shift entries not yet visited. Empty
            // keys are dropped as well.
            for (int i = p.cdKey.Count - 1; i >= 0; i--)
                if (p.cdUntil[i] <= now || string.IsNullOrEmpty(p.cdKey[i]))
                { p.cdKey.RemoveAt(i); p.cdUntil.RemoveAt(i); }
        }
    }
}
